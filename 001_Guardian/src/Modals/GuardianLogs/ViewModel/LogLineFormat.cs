using System.Text.RegularExpressions;

namespace Guardian.Modals.GuardianLogs.ViewModel;

/// <summary>The one agreed layout of a written log line, at any detail level.</summary>
public static class LogLineFormat
{
    /// <summary>The start of an entry, wherever it is in the file; continuation lines begin anywhere else.</summary>
    public static readonly Regex EntryStart = new(
        @"^(?:\d{4}-\d{2}-\d{2} )?(?<clock>\d{2}:\d{2}:\d{2},\d{3})(?: (?<offset>[+-]\d{2}:\d{2}))? \[\d+\] (?<level>[A-Z]{3}) (?<text>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The time and offset of a log entry for display, clock alone when the offset is not written.</summary>
    public static string TimeOf(Match match) =>
        match.Groups["offset"].Success
            ? $"{match.Groups["clock"].Value} {match.Groups["offset"].Value}"
            : match.Groups["clock"].Value;
}
