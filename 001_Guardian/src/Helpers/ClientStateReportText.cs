namespace Guardian.Helpers;

/// <summary>When the client states were last reported, and how.</summary>
public static class ClientStateReportText
{
    /// <summary>
    /// The text is how long ago the last report went out; the suffix names its route and says when a
    /// later attempt failed. Both are null when the task never ran.
    /// </summary>
    public static (string? Text, string? Suffix) For(string? route, DateTimeOffset? lastSucceeded, DateTimeOffset? lastFinished, DateTime nowUtc)
    {
        if (lastSucceeded is null && lastFinished is null)
            return (null, null);

        var via = string.IsNullOrWhiteSpace(route) ? null : "via " + route.Trim();
        if (lastSucceeded is not { } sent)
            return ("Not sent yet", via is null ? "the last attempt failed" : via + ", the last attempt failed");

        var failedSince = lastFinished is { } finished && finished > sent;
        var suffix = failedSince
            ? (via is null ? "the last attempt failed" : via + ", the last attempt failed")
            : via;
        return (TimeText.Ago(sent.UtcDateTime, nowUtc), suffix);
    }
}
