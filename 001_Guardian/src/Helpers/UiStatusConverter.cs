using System;
using System.Globalization;
using System.Windows.Data;

using Guardian.Components;

namespace Guardian.Helpers;

/// <summary>
/// Maps a status — a <see cref="UiStatus"/>, a check result or a wire enum's name — to the
/// Ok/Warn/Err/Neutral the components understand.
/// </summary>
public sealed class UiStatusConverter : IValueConverter
{
    /// <summary>
    /// A bool or string goes through UiStatusMap, and null or any other type reads Neutral. The
    /// conversion is one way only.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value switch
        {
            UiStatus uiStatus => uiStatus,
            bool check => UiStatusMap.From(check),
            string name => UiStatusMap.From(name),
            _ => UiStatus.Neutral
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
