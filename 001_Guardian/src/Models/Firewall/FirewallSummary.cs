using System.Globalization;
using System.Windows;
using Guardian.Helpers;
using Guardian.Models.Settings;
using static Guardian.Clients.GuardianServerService.Models.Utm.Utm;

namespace Guardian.Models.Firewall;

/// <summary>A titled list of bars, one list of the firewall report.</summary>
public sealed record FirewallSection(string Title, IReadOnlyList<FirewallBar> Bars);

/// <summary>
/// The firewall report as the page shows it: the traffic lists and the blocked lists, each row a
/// bar scaled to the largest row of its list.
/// </summary>
public sealed record FirewallSummary(
    string? PeriodText,
    IReadOnlyList<FirewallSection> Traffic,
    IReadOnlyList<FirewallSection> Blocked)
{
    /// <summary>Null when the report holds no rows at all.</summary>
    public static FirewallSummary? From(UtmResponse? report, TimeDisplay display)
    {
        if (report is null)
            return null;

        var e = report.executive;
        var s = report.security;
        var traffic = Sections(
            ("Clients", e?.clients), ("Domains", e?.domains), ("Web categories", e?.url_categories),
            ("Destinations", e?.destinations), ("Applications", e?.applications),
            ("Application categories", e?.application_categories), ("Protocols", e?.protocols),
            ("Countries", report.general?.geographic_destinations));
        var blocked = Sections(
            ("Blocked clients", s?.blocked_clients ?? report.general?.blocked_clients),
            ("Blocked destinations", s?.blocked_destinations ?? report.general?.blocked_destinations),
            ("Blocked applications", s?.blocked_applications),
            ("Blocked application categories", s?.blocked_application_categories),
            ("Blocked protocols", s?.blocked_protocols ?? report.general?.blocked_protocols),
            ("Blocked web categories", s?.blocked_url_categories));

        if (traffic.Count == 0 && blocked.Count == 0)
            return null;

        var m = report.metadata;
        var period = m is null || m.endTime <= m.startTime
            ? null
            : $"{TimeText.DateTime(m.startTime, display)} – {TimeText.DateTime(m.endTime, display)}";
        return new FirewallSummary(period, traffic, blocked);
    }

    private static List<FirewallSection> Sections(params (string Title, List<UtmLogDataset>? Rows)[] lists) =>
        lists.Where(l => l.Rows is { Count: > 0 })
             .Select(l => new FirewallSection(l.Title, Bars(l.Rows!)))
             .ToList();

    private static List<FirewallBar> Bars(List<UtmLogDataset> rows)
    {
        var max = Math.Max(1, rows.Max(r => r.hits));
        return rows.OrderByDescending(r => r.hits)
            .Select(r => new FirewallBar(
                string.IsNullOrWhiteSpace(r.index_column) ? "Unknown" : r.index_column.Trim(),
                r.hits.ToString("N0", CultureInfo.InvariantCulture),
                new GridLength(r.hits, GridUnitType.Star),
                new GridLength(max - r.hits, GridUnitType.Star),
                Bytes(r.bytes)))
            .ToList();
    }

    private static string Bytes(long bytes) => bytes switch
    {
        >= 1L << 30 => (bytes / (double)(1L << 30)).ToString("0.#", CultureInfo.InvariantCulture) + " GB",
        >= 1L << 20 => (bytes / (double)(1L << 20)).ToString("0.#", CultureInfo.InvariantCulture) + " MB",
        >= 1L << 10 => (bytes / (double)(1L << 10)).ToString("0.#", CultureInfo.InvariantCulture) + " KB",
        _ => bytes.ToString(CultureInfo.InvariantCulture) + " bytes"
    };
}
