/*
 * Turns any bound value into true when it is non-null, for one-way bindings such as enabling
 * controls; converting back throws NotSupportedException.
 */
using System;
using System.Windows.Data;

namespace PDFNET
{
    public class NullToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value != null;

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
