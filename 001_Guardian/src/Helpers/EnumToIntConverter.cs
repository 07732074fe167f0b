/*
 * Converts a boxed enum to its int value and parses it back into EnumType from the value's text;
 * null becomes zero one way and null the other.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Guardian.Helpers;

public class EnumToIntConverter : IValueConverter
{
    public Type EnumType { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value != null 
            ? (int) value 
            : 0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value != null 
            ? Enum.Parse(EnumType, value.ToString()) 
            : null;
    }
}
