/*
 * Maps a bool to WPF Visibility for bindings and back: true shows the element, and anything else,
 * including null, collapses it.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PstSplit.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => (value is bool b && b) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Only Visible converts back to true; Hidden and Collapsed both give false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is Visibility v && v == Visibility.Visible;
    }
}
