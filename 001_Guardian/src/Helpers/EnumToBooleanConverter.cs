/*
 * Maps an enum value to a boolean for one named member: Convert reports whether the value equals
 * the member named by the string parameter, and ConvertBack returns that member only for true.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Guardian.Helpers;

public class EnumToBooleanConverter : IValueConverter
{
    public Type EnumType { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if(parameter is not string enumString)
            return false;

        if (EnumType == null || value == null || value.GetType() != EnumType || !Enum.IsDefined(EnumType, value))
            return false;

        var enumValue = Enum.Parse(EnumType, enumString);
        return enumValue.Equals(value);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A false from an unchecked control leaves the source unchanged, so only the checked
        // control writes its member.
        if (value is not bool b || !b)
            return Binding.DoNothing;
            
        if (parameter is not string enumString)
            return Binding.DoNothing;
        return EnumType == null ? Binding.DoNothing : Enum.Parse(EnumType, enumString);
    }
}
