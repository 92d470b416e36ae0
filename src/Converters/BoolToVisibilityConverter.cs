/*
 * Maps a bool to Visible or Collapsed for WPF bindings and back; anything not true becomes
 * Collapsed, and anything not Visible converts back to false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PSTCompress.Converters
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility v && v == Visibility.Visible;
    }
}
