using System.Globalization;

namespace Patch.Management.Core.Timing;

/// <summary>
/// Daily transfer windows on a local clock: a clock value is minutes after midnight (0–1439), a
/// window runs from one clock value to another and may pass midnight ("22:00-06:00"); a window whose
/// ends are equal is open all day. Instants are UTC; <c>offset</c> is the local clock's offset from
/// UTC.
/// </summary>
public static class TransferWindow
{
    private const int MinutesPerDay = 1440;

    /// <summary>"HH:mm" (24 h) as minutes after midnight, or null when it is not a clock value.</summary>
    public static int? ParseClock(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Trim().Split(':');
        if (parts.Length != 2 || parts[0].Length is < 1 or > 2 || parts[1].Length != 2) return null;
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var hours)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
            || hours > 23 || minutes > 59)
            return null;
        return hours * 60 + minutes;
    }

    /// <summary>Reads "HH:mm-HH:mm" into its two clock values.</summary>
    public static bool TryParseRange(string? text, out int from, out int to)
    {
        from = to = 0;
        var parts = text?.Split('-');
        if (parts is not { Length: 2 } || ParseClock(parts[0]) is not { } f || ParseClock(parts[1]) is not { } t)
            return false;
        from = f;
        to = t;
        return true;
    }

    /// <summary>The local calendar day of <paramref name="utcNow"/>.</summary>
    public static DateTime Day(DateTimeOffset utcNow, TimeSpan offset) =>
        utcNow.ToOffset(offset).Date;

    /// <summary>
    /// When the window <paramref name="from"/>–<paramref name="to"/> is open at <paramref name="utcNow"/>,
    /// the instant it closes; null when it is closed.
    /// </summary>
    public static DateTimeOffset? OpenUntil(int from, int to, DateTimeOffset utcNow, TimeSpan offset)
    {
        var local = utcNow.ToOffset(offset);
        var minute = (int)local.TimeOfDay.TotalMinutes;
        var open = from == to
                   || (from < to ? minute >= from && minute < to : minute >= from || minute < to);
        if (!open) return null;
        // Minutes until the clock next reads `to`; a full day when it reads it now.
        var ahead = ((to - minute) % MinutesPerDay + MinutesPerDay) % MinutesPerDay;
        if (ahead == 0) ahead = MinutesPerDay;
        return StartOfMinute(local).AddMinutes(ahead).ToUniversalTime();
    }

    /// <summary>The next instant after <paramref name="utcNow"/> at which the local clock reads <paramref name="from"/>.</summary>
    public static DateTimeOffset NextOpen(int from, DateTimeOffset utcNow, TimeSpan offset)
    {
        var local = utcNow.ToOffset(offset);
        var minute = (int)local.TimeOfDay.TotalMinutes;
        var ahead = ((from - minute) % MinutesPerDay + MinutesPerDay) % MinutesPerDay;
        if (ahead == 0) ahead = MinutesPerDay;
        return StartOfMinute(local).AddMinutes(ahead).ToUniversalTime();
    }

    private static DateTimeOffset StartOfMinute(DateTimeOffset local) =>
        new(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0, local.Offset);
}
