/*
 * Pairs an optional display name with a brush, as one entry of a color list.
 */
using System.Windows.Media;

namespace PDFNET
{
    public class ColorItem
    {
        public string Name { get; set; }      // 色名（オプション）
        public SolidColorBrush Brush { get; set; } // WPF 用
    }
}
