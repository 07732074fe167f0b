using System.Globalization;
using Guardian.Clients.GuardianServerService.Models.Gui;

namespace Guardian.Helpers;

public static class EngineVersion
{
    /// <summary>
    /// The leading digits of the version as a plain number ("19.28" reads as 19): null for
    /// empty text, text that does not start with a digit, or a dated version (see
    /// <see cref="AsDate"/>).
    /// </summary>
    public static long? Number(string? text)
    {
        // Dated versions are excluded so "20260522" is never read as a plain number.
        if (string.IsNullOrWhiteSpace(text) || AsDate(text).HasValue)
            return null;
        var trimmed = text.Trim();
        var digits = 0;
        // Counting stops at the first non-digit: "19.28" gives 19, and "v19" gives no digits and
        // so null.
        while (digits < trimmed.Length && char.IsAsciiDigit(trimmed[digits]))
            digits++;
        // NumberStyles.None rejects signs. A run of digits larger than long fails to parse and
        // gives null.
        return digits > 0 && long.TryParse(trimmed.AsSpan(0, digits), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    /// <summary>
    /// The value as a UTC date (midnight) when it is a clean yyyyMMdd or yyyy-MM-dd date
    /// with a year inside 2000..2100, else null - the dated form (e.g. "20260522").
    /// </summary>
    public static DateTime? AsDate(string? text)
    {
        var trimmed = text?.Trim();
        // Only 8 or 10 characters can match the two formats. The styles give a UTC value at
        // midnight.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length is not 8 and not 10
                                          || !DateTime.TryParseExact(trimmed, ["yyyyMMdd", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date)
                                          || date.Year is < 2000 or > 2100)
            return null;
        return date;
    }

    /// <summary>
    /// Is the engine version behind the reference? A dated reference compares against the
    /// installed date (null when that date is missing); otherwise a positive numeric
    /// reference compares against the installed number. Anything else gives no answer,
    /// so null ("unknown").
    /// </summary>
    public static bool? IsBehind(GuiEngine? engine)
    {
        if (engine == null)
            return null;
        // A dated reference compares dates only. A numeric installed version is never used against
        // it.
        if (AsDate(engine.Latest) is { } latest)
            return AsDate(engine.InstalledDate) is { } installed ? installed < latest : null;
        // A zero reference gives null rather than an answer.
        return Number(engine.Latest) is { } latestNumber and > 0 && Number(engine.Installed) is { } installedNumber
            ? installedNumber < latestNumber
            : null;
    }

    /// <summary>
    /// The numeric level of the engine version: the reference number when it has one, else
    /// the installed one; null for text, empty or dated versions.
    /// </summary>
    public static long? Reference(GuiEngine? engine) => Number(engine?.Latest) ?? Number(engine?.Installed);
}
