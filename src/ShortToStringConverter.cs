/*
 * Shows a short as text and parses edited text back to a short for a two-way binding.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace PDFNET
{
    public class ShortToStringConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return null;
            return value.ToString(); // shortを文字列として表示
        }

        public object? ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Non-string input, or text outside the short range such as "40000", fails parsing and
            // returns UnsetValue, so no value reaches the source.
            if (short.TryParse(value as string, out short result))
            {
                return result; // 入力された文字列を数値に変換
            }
            else
            {
                return DependencyProperty.UnsetValue; // 不正な値の場合はエラー処理
            }
        }
    }
}
