/*
 * Combines two bound values into one MoveFileParam, so a multi-binding can pass both paths as a
 * single parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PDFNET
{
    public class MoveFileParamConverter : IMultiValueConverter
    {
        /// <summary>
        /// The order of the bindings matters: the first becomes the destination and the second the
        /// source, and a value that is not a string becomes null rather than failing.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // values[0] = DestinationFolder
            // values[1] = SourceFile
            return new MoveFileParam
            {
                DestinationFolder = values[0] as string,
                SourceFile = values[1] as string
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
