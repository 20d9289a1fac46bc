/*
 * Pairs a stamp table row with its icon; the path properties read the row's filename, giving null
 * and an empty name when there is no row.
 */
using System.IO;
using System.Windows.Media;
using static PDFNET.DataSet1;

namespace PDFNET
{
    public class StampItem
    {
        public DataTableStampRow? Row { get; set; } // DataTableStampに直接紐づける
        public ImageSource? Icon { get; set; }
        public string? FullPath => Row?.filename;
        public string? FileName => Path.GetFileName(Row?.filename ?? "");
    }
}
