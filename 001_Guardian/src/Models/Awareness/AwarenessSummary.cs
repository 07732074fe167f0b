using System.Globalization;
using Guardian.Components;

namespace Guardian.Models.Awareness;

/// <summary>One exam in the Awareness lists.</summary>
public sealed record AwarenessResultRow(
    string Name,
    string? Email,
    bool Passed,
    string ResultText,
    UiStatus Status,
    int? Score,
    string ScoreText,
    DateTime? CompletedUtc)
{
    public static AwarenessResultRow From(AwarenessData d)
    {
        var score = AwarenessSummary.Score(d.Ratio);
        return new AwarenessResultRow(
            AwarenessSummary.CrewName(d),
            string.IsNullOrWhiteSpace(d.Email) ? null : d.Email.Trim(),
            d.Passed,
            d.Passed ? "Passed" : "Not passed",
            d.Passed ? UiStatus.Ok : UiStatus.Warn,
            score,
            score is { } s ? s.ToString(CultureInfo.InvariantCulture) + "%" : "Unknown",
            d.Completed_at ?? d.Created_at);
    }
}

/// <summary>
/// The awareness results counted per crew member: every exam, the latest exam of each crew member,
/// and the figures of the cards, all read from the latest exams.
/// </summary>
public sealed class AwarenessSummary
{
    public static readonly AwarenessSummary Empty = new([], []);

    private AwarenessSummary(IReadOnlyList<AwarenessResultRow> all, IReadOnlyList<AwarenessResultRow> latest)
    {
        All = all;
        Latest = latest;
        CrewCount = latest.Count;
        Passed = latest.Count(r => r.Passed);
        NotPassed = CrewCount - Passed;
        var scores = latest.Where(r => r.Score is not null).Select(r => r.Score!.Value).ToList();
        AverageScore = scores.Count == 0 ? null : (int)Math.Round(scores.Average(), MidpointRounding.AwayFromZero);
        NewestUtc = all.Count == 0 ? null : all.Max(r => r.CompletedUtc);
    }

    /// <summary>Every exam, newest first.</summary>
    public IReadOnlyList<AwarenessResultRow> All { get; }

    /// <summary>The latest exam of each crew member, newest first.</summary>
    public IReadOnlyList<AwarenessResultRow> Latest { get; }

    public int CrewCount { get; }
    public int Passed { get; }
    public int NotPassed { get; }
    public int? AverageScore { get; }
    public DateTime? NewestUtc { get; }

    public static AwarenessSummary From(IEnumerable<AwarenessData>? results)
    {
        var exams = (results ?? []).Where(r => r is not null)
            .OrderByDescending(r => r.Completed_at ?? r.Created_at ?? DateTime.MinValue)
            .ToList();
        if (exams.Count == 0)
            return Empty;

        var latest = exams.GroupBy(CrewKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Select(AwarenessResultRow.From)
            .ToList();
        return new AwarenessSummary(exams.Select(AwarenessResultRow.From).ToList(), latest);
    }

    internal static string CrewName(AwarenessData d) =>
        !string.IsNullOrWhiteSpace(d.Examinee_name) ? d.Examinee_name.Trim()
        : !string.IsNullOrWhiteSpace(d.Email) ? d.Email.Trim()
        : "Unknown crew member";

    // A crew member is the examinee id where the portal gives one, else the name or mail.
    private static string CrewKey(AwarenessData d) =>
        !string.IsNullOrWhiteSpace(d.Examinee_id) ? d.Examinee_id.Trim() : CrewName(d);

    /// <summary>
    /// The score in percent from the portal's ratio: "17/20", "0.85" or "85" all give 85. Null when
    /// the ratio is missing or unreadable.
    /// </summary>
    internal static int? Score(string? ratio)
    {
        var text = ratio?.Trim().TrimEnd('%');
        if (string.IsNullOrEmpty(text))
            return null;

        double value;
        var slash = text.IndexOf('/');
        if (slash > 0)
        {
            if (!double.TryParse(text[..slash], NumberStyles.Float, CultureInfo.InvariantCulture, out var part)
                || !double.TryParse(text[(slash + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var whole)
                || whole <= 0)
                return null;
            value = part / whole * 100;
        }
        else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            value = number <= 1 && !ratio!.Contains('%') ? number * 100 : number;
        }
        else
        {
            return null;
        }

        return (int)Math.Round(Math.Clamp(value, 0, 100), MidpointRounding.AwayFromZero);
    }
}
