/*
 * Turns a ThreatDetails record into display strings. Each text field falls back to "Unknown" when
 * blank, and the word ESET, with any spaces, hyphens or colons after it, is removed from the
 * field. KindOf maps known log types to fixed labels and passes other types through trimmed.
 */
using System.Text.RegularExpressions;

namespace Guardian.Modals.InsightThreats.Model;

public sealed class EdrEventRow
{
    private static readonly Regex VendorWord = new(@"\bESET\b[\s\-:]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private const string Unknown = "Unknown";

    public string Kind { get; init; } = Unknown;
    public string Name { get; init; } = Unknown;
    public string Action { get; init; } = Unknown;
    public string Severity { get; init; } = Unknown;
    public string Object { get; init; } = Unknown;
    public string Seen { get; init; } = Unknown;

    /// <summary>
    /// ThreatName is used unless it is blank, in which case RawThreatName is used. Kind goes
    /// through KindOf, which does not remove the vendor word.
    /// </summary>
    public static EdrEventRow From(ThreatDetails t) => new()
    {
        Kind = KindOf(t.LogType),
        Name = Text(string.IsNullOrWhiteSpace(t.ThreatName) ? t.RawThreatName : t.ThreatName),
        Action = Text(t.ThreatFlags),
        Severity = Text(t.Severity),
        Object = Text(t.ObjectType),
        Seen = Text(t.FirstSeenTime)
    };

    public static string KindOf(string? logType) => logType?.Trim().ToLowerInvariant() switch
    {
        "virus" => "Threat",
        "url" => "Web",
        "hips" => "HIPS",
        "firewall" => "Firewall",
        null or "" => Unknown,
        _ => logType.Trim()
    };

    private static string Text(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Unknown;
        }

        var safe = VendorWord.Replace(value, string.Empty).Trim();
        // This handles a value such as "ESET:" that is empty once the vendor word is removed.
        return safe.Length < 1 ? Unknown : safe;
    }
}
