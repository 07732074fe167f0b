/*
 * Formats the server's UTC timestamps for display. Times are shown as UTC, as this computer's
 * local ("ship") time, or both, depending on the TimeDisplay setting. Ages are given as relative
 * text such as "5 min ago". TimeTextConverter lets bindings use the same formatting: it reads the
 * setting from the console settings store on each conversion and picks the pattern by its
 * parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

using Guardian.Models.Settings;
using Guardian.Stores.Interfaces;

namespace Guardian.Helpers;

public static class TimeText
{
    /// <summary>
    /// The server's timestamps are UTC; the optional ship time is this computer's own clock.
    /// </summary>
    public static string Time(DateTime utc, TimeDisplay display) => Format(utc, display, "HH:mm");

    public static string DateTime(DateTime utc, TimeDisplay display) => Format(utc, display, "dd MMM HH:mm");

    /// <summary>
    /// The date is formatted as given, with no Kind adjustment and no ship-time form.
    /// </summary>
    public static string Date(DateTime utc) => utc.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);

    public static string? Ago(DateTime? utc, DateTime nowUtc)
    {
        if (utc is not { } value)
            return null;

        // Only Local values are converted; Utc and Unspecified values are relabelled as UTC
        // without shifting.
        var stamp = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : System.DateTime.SpecifyKind(value, DateTimeKind.Utc);
        // A stamp later than nowUtc gives a negative gap, which is under a minute and so reads
        // "just now".
        var gap = nowUtc - stamp;
        if (gap < TimeSpan.FromMinutes(1))
            return "just now";

        // The casts truncate, so 59 min 59 s reads "59 min ago" and 90 minutes reads "1 h ago".
        if (gap < TimeSpan.FromHours(1))
            return $"{(int)gap.TotalMinutes} min ago";

        if (gap < TimeSpan.FromDays(1))
            return $"{(int)gap.TotalHours} h ago";

        // 47 hours reads "1 day ago"; 48 hours reads "2 days ago".
        var days = (int)gap.TotalDays;
        return days == 1 ? "1 day ago" : $"{days} days ago";
    }

    private static string Format(DateTime utc, TimeDisplay display, string pattern)
    {
        // Local values are converted to UTC; anything else is taken as the UTC it is.
        var utcValue = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : System.DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        // The invariant culture keeps month names in English whatever the machine's locale.
        var utcText = utcValue.ToString(pattern, CultureInfo.InvariantCulture) + " (UTC)";
        // ToLocalTime uses this computer's time zone, which the display calls ship time.
        var shipText = utcValue.ToLocalTime().ToString(pattern, CultureInfo.InvariantCulture);
        return display switch
        {
            TimeDisplay.ShipTime => shipText + " (ship time)",
            TimeDisplay.Both => utcText + " · " + shipText + " ship time",
            _ => utcText
        };
    }
}

/// <summary>
/// Formats DateTime values for display through the time-display setting.
/// </summary>
public sealed class TimeTextConverter(IConsoleSettingsStore settings) : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A DateTimeOffset is reduced to its UTC DateTime; any other value, including null, shows
        // as "Unknown".
        DateTime? utc = value switch
        {
            DateTime dateTime => dateTime,
            DateTimeOffset offset => offset.UtcDateTime,
            _ => null
        };
        if (utc == null)
            return "Unknown";

        // A "datetime" or "date" parameter picks the pattern; any other parameter, or none, shows
        // the time only.
        return (parameter as string) switch
        {
            "datetime" => TimeText.DateTime(utc.Value, settings.TimeDisplay),
            "date" => TimeText.Date(utc.Value),
            _ => TimeText.Time(utc.Value, settings.TimeDisplay)
        };
    }

    /// <summary>
    /// The converter is one-way; a binding that writes back gets NotSupportedException.
    /// </summary>
    public object ConvertBack(object? value, Type type, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
