namespace Guardian.Core.Clients.GaldaTroApiClient;

/// <summary>
/// Each value tells the caller a different retry policy, so keep them distinct when mapping
/// failures.
/// </summary>
public enum DownloadOutcome
{
    Completed, // 200, body saved
    Stalled,   // 404, real answer: asset doesn't exist upstream yet, poll again
    /// <summary>
    /// Unlike Stalled, no answer came back, so the cause is unknown until the mirror is checked
    /// again.
    /// </summary>
    LinkDown,  // mirror unreachable, ambiguous until probed
    HttpError, // right-thing-requested, wrong-answer (non-404 4xx/5xx)
    Refused    // policy gate (IsIgnoringProxy), never retry

}
