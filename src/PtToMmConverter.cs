/*
 * Formats a PageInfo's point dimensions as millimetres for one-way display binding; any other
 * value shows as an empty string.
 */
using System.Globalization;
using System.Windows.Data;

namespace PDFNET
{
    public class PtToMmConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is PageInfo p)
            {
                // 25.4 mm per 72 pt: 595 × 842 pt gives "209.9 × 297.0 mm".
                double widthMm = p.WidthPt * 25.4 / 72.0;
                double heightMm = p.HeightPt * 25.4 / 72.0;
                return $"{widthMm:F1} × {heightMm:F1} mm";
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
