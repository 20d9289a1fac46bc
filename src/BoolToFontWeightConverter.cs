/*
 * Maps a bound boolean to a font weight for one-way bindings: true gives bold, while false, null
 * or any non-boolean value gives normal.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PDFNET
{
    public class BoolToFontWeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is bool b && b) ? FontWeights.Bold : FontWeights.Normal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is not supported, so a two-way binding through this converter
            // throws.
            throw new NotSupportedException();
        }
    }
}
