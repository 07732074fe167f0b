/*
 * Turns server news items into display rows. Build sorts the items and maps each one through From,
 * which trims the text, normalises the timestamp to UTC, and adds a relative age and a formatted
 * date and time. Age sorts the gap between now and the item time into buckets, and WebLink keeps
 * only absolute http or https links.
 */
using System.Globalization;
using Guardian.Helpers;
using Guardian.Models.Settings;

namespace Guardian.Models.News;

/// <summary>
/// Display-ready server news row: server timestamps are UTC and displayed in
/// the configured local/UTC mode with an honest relative age.
/// </summary>
public sealed record NewsRow(string Subject, string? Message,
                             Uri? Link, string AgeText, string? DateText)
{
    /// <summary>
    /// Dated items come first, newest date first, and undated items follow; ties fall back to the
    /// higher id first.
    /// </summary>
    public static List<NewsRow> Build(IEnumerable<NewsItem> items, DateTime nowUtc,
                                      TimeDisplay display)
        => items.OrderByDescending(n => n.date.HasValue)
                .ThenByDescending(n => n.date)
                .ThenByDescending(n => n.id)
                .Select(n => From(n, nowUtc, display))
                .ToList();

    public static NewsRow From(NewsItem item, DateTime nowUtc, TimeDisplay display)
    {
        var subject = string.IsNullOrWhiteSpace(item.subject) ? "No subject" : item.subject.Trim();
        var message = string.IsNullOrWhiteSpace(item.message) ? null : item.message.Trim();
        // Undated items get an empty age and no date text.
        if (item.date is not { } serverDate)
            return new NewsRow(subject, message,
                               WebLink(item.url), string.Empty, null);

        // Unspecified kinds are taken as UTC unchanged; only Local values are converted.
        var utc = serverDate.Kind switch
        {
            DateTimeKind.Utc => serverDate,
            DateTimeKind.Local => serverDate.ToUniversalTime(),
            _ => DateTime.SpecifyKind(serverDate, DateTimeKind.Utc)
        };
        return new NewsRow(subject,
                           message,
                           WebLink(item.url),
                           Age(utc, nowUtc),
                           $"{TimeText.Date(utc)}, {TimeText.Time(utc, display)}");
    }

    public static string Age(DateTime utc, DateTime nowUtc)
    {
        var delta = nowUtc - utc;
        // Times more than five minutes in the future show the plain date, while smaller clock
        // skews fall into "Just now".
        if (delta < TimeSpan.FromMinutes(-5)) return TimeText.Date(utc);
        if (delta < TimeSpan.FromMinutes(1)) return "Just now";
        // Counts are truncated: 90 minutes gives "1 hour ago", and 20 days gives "2 weeks ago"
        // because 20/7 = 2.86 becomes 2.
        if (delta < TimeSpan.FromHours(1)) return Plural((int)delta.TotalMinutes, "minute");
        if (delta < TimeSpan.FromDays(1)) return Plural((int)delta.TotalHours, "hour");
        if (delta < TimeSpan.FromDays(2)) return "Yesterday";
        if (delta < TimeSpan.FromDays(14)) return Plural((int)delta.TotalDays, "day");
        if (delta < TimeSpan.FromDays(56)) return Plural((int)(delta.TotalDays / 7), "week");
        // From 56 days onward the plain date is shown.
        return TimeText.Date(utc);
    }

    private static string Plural(int count, string unit) =>
        count.ToString(CultureInfo.InvariantCulture) + " " + unit + (count == 1 ? "" : "s") + " ago";

    private static Uri? WebLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var link)) return null;
        // Absolute URIs with other schemes, such as file or mailto, yield no link.
        return link.Scheme == Uri.UriSchemeHttps || link.Scheme == Uri.UriSchemeHttp
            ? link
            : null;
    }
}
