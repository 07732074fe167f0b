/*
 * Trims leading and trailing whitespace from string values in both binding directions; any
 * non-string value, null included, becomes null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Guardian.Helpers;

[ValueConversion(typeof(string), typeof(string))]
public class NoWhiteSpaceTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string stringValue) 
            return null;

        return stringValue.Trim();
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Trimming on the way back stores typed text without its surrounding spaces.
        if (value is not string stringValue) 
            return null;

        return stringValue.Trim();
    }
}
