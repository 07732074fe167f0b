/*
 * Checks whether the current time falls inside any of the server's LAN windows, using UTC and ISO
 * day numbers from 1 for Monday to 7 for Sunday. No windows means no restriction, and malformed
 * windows are skipped. A window whose start equals its end covers the whole of each listed day.
 * One whose start is before its end covers that span on a listed day, and one whose start is after
 * its end runs past midnight into the next day.
 */
namespace Patch.Management.Client.Backup.Engine;

using System.Globalization;
using Patch.Management.Core.Backup;

/// <summary>
/// Answers whether the server's allowed LAN windows say LAN work is
/// permitted now, evaluated in UTC per the protocol's file format.
/// </summary>
public static class BackupLanWindows
{
    public static bool IsOpen(IReadOnlyList<BackupLanWindow>? windows, DateTimeOffset now)
    {
        // A null or empty list always counts as open.
        if (windows is null || windows.Count == 0)
        {
            return true;
        }

        var utc = now.UtcDateTime;
        var minutes = utc.Hour * 60 + utc.Minute;
        var day = IsoDay(utc.DayOfWeek);
        // This is the ISO number of the previous day; the day before Monday (1) is Sunday (7).
        var before = day == 1 ? 7 : day - 1;

        foreach (var window in windows)
        {
            // A window with no days or with an unreadable start or end is skipped, not treated as
            // closed.
            if (window?.Days is null
                || !TryMinutes(window.Start, out var start)
                || !TryMinutes(window.End, out var end))
            {
                continue;
            }

            // For example, "00:00" to "00:00" opens all day on each listed day.
            if (start == end)
            {
                if (window.Days.Contains(day))
                {
                    return true;
                }
                continue;
            }

            if (start < end)
            {
                // The span is half-open: 09:00 to 17:00 includes 09:00 but not 17:00.
                if (window.Days.Contains(day) && minutes >= start && minutes < end)
                {
                    return true;
                }
                continue;
            }

            // Crossing midnight is evaluated after its midnight: the tail belongs
            // to the start day rather than to the following calendar day.
            if (window.Days.Contains(day) && minutes >= start)
            {
                return true;
            }
            // For example, a Friday (5) window from 22:00 to 02:00 is open at 01:30 on Saturday,
            // because before is 5.
            if (window.Days.Contains(before) && minutes < end)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// .NET numbers Sunday as 0; this moves it to 7 and keeps Monday to Saturday at 1 to 6.
    /// </summary>
    private static int IsoDay(DayOfWeek day) => (day == DayOfWeek.Sunday) ? 7 : (int)day;

    private static bool TryMinutes(string? text, out int minutes)
    {
        minutes = 0;
        // Only the exact form "HH:MM" is accepted. NumberStyles.None rules out signs and spaces in
        // the two-digit parts.
        if (text is null || text.Length != 5 || text[2] != ':')
        {
            return false;
        }
        if (!Int32.TryParse(text.AsSpan(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var h)
            || !Int32.TryParse(text.AsSpan(3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var m))
        {
            return false;
        }
        // Out-of-range times such as "24:00" or "12:60" are rejected.
        if (h > 23 || m > 59)
        {
            return false;
        }
        minutes = h * 60 + m;
        return true;
    }
}
