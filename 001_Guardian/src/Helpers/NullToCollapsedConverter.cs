/*
 * Collapses an element when the bound value is null or an empty string and shows it otherwise;
 * whitespace-only text still counts as present, and converting back is not supported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Guardian.Helpers;

public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value != null && (value is not string text || text.Length != 0) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
