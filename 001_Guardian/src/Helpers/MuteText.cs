namespace Guardian.Helpers;

/// <summary>
/// Text for the tray's notification mute: the menu lines behind the toggle and the
/// header line of an active mute. Pure text so every place that words the mute says the
/// same thing.
/// </summary>
public static class MuteText
{
    /// <summary>The menu line while a mute is active - turns notifications back on now.</summary>
    public const string ResumeAction = "Resume notifications";

    /// <summary>The menu line while notifications run - mutes them for 24 hours.</summary>
    public const string MuteAction = "Mute notifications for 24 hours";

    /// <summary>
    /// The middle clause of the active header line: the time left in a human phrase -
    /// rounded up to whole minutes, never below one minute.
    /// </summary>
    public static string Remaining(DateTime untilUtc, DateTime nowUtc)
    {
        // An end already in the past clamps to zero. Partial minutes round up, so 90.2 minutes
        // gives 91.
        var left = (int) Math.Ceiling(Math.Max(0, (untilUtc - nowUtc).TotalMinutes));
        // An expired mute still reads "1 min left", never zero.
        if (left < 1)
            left = 1;

        // For example, 1392 minutes gives 23 h 12 min.
        var hours = left / 60;
        var minutes = left % 60;

        if (hours == 0)
            return $"{minutes} min left";
        // Whole hours drop the minutes: 120 minutes reads "2 h left".
        return minutes == 0 ? $"{hours} h left" : $"{hours} h {minutes} min left";
    }

    /// <summary>The full header status line while a mute is active ("Notifications muted · 23 h 12 min left").</summary>
    public static string Status(DateTime untilUtc, DateTime nowUtc) => $"Notifications muted · {Remaining(untilUtc, nowUtc)}";
}
