/*
 * Maps a bound boolean to visibility for one-way bindings: true shows the element, while false,
 * null or a non-boolean value collapses it and frees its layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PDFNET
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value is bool b && b) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

      
    }

}
