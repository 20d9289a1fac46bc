/*
 * Converts a bool selection flag into a row background for one-way bindings: true gives a fixed
 * pale tint, false gives transparent, and ConvertBack leaves the source unchanged.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;

namespace PDFNET
{
    public class BoolToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool isSelected = (bool)value;
            // A new brush is created on every call.
            return isSelected ? new SolidColorBrush(Color.FromRgb(230, 245, 255))
                              : Brushes.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
