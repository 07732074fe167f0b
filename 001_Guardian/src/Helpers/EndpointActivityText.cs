using System.Globalization;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Components;
using Guardian.Models.Settings;

namespace Guardian.Helpers;

/// <summary>
/// Builds the endpoint activity lines from the server's last scan and update reports. Every text
/// method returns null when there is nothing to show, so a caller can hide the line.
/// </summary>
public static class EndpointActivityText
{
    /// <summary>
    /// The engine note <see cref="Update"/> gives when no successful update time was
    /// reported, the reported status reads as failed and <c>engineCurrent</c> is true.
    /// </summary>
    public const string EngineCurrentText = "Engine up to date (no update time reported yet)";

    /// <summary>
    /// The last scan line (`date time · Word`): when it ended or started (the long date
    /// and time in the user's display) and the outcome as a word (Completed, Failed,
    /// Aborted, In progress ...); null when the server has no scan yet.
    /// </summary>
    public static string? Scan(GuiLastScan? scan, TimeDisplay display)
    {
        if (scan == null)
            return null;
        // A finished scan shows its end time. A scan still running has no end yet and shows its
        // start.
        var when = scan.End ?? scan.Start;
        // With no time and an empty status both parts are null, and so is the line.
        return Dotted(when.HasValue ? TimeText.DateTime(when.Value, display) : null, Word(scan.Status));
    }

    /// <summary>
    /// The last scan's result counts in one detail line ("1,482 objects scanned, 3
    /// infected, 3 cleaned"); counts the engine did not report stay out, null when none
    /// came across at all.
    /// </summary>
    public static string? ScanCounts(GuiLastScan? scan)
    {
        if (scan == null)
            return null;
        var parts = new List<string>();
        // Invariant culture keeps the comma grouping whatever the user's locale, so 1482 reads
        // "1,482".
        if (scan.Scanned is long scanned)
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{scanned:N0} objects scanned"));
        if (scan.Infected is long infected)
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{infected:N0} infected"));
        if (scan.Cleaned is long cleaned)
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"{cleaned:N0} cleaned"));
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>
    /// The engine update the server reported back: the date and time of the last
    /// successful update when the server reported one; otherwise, when the last attempt
    /// failed, <see cref="EngineCurrentText"/> with <paramref name="engineCurrent"/> true
    /// or "No successful update reported" without it; otherwise the date and time of the
    /// last update, or the reported status as a word when no time came across.
    /// </summary>
    public static string? Update(GuiLastUpdate? update, TimeDisplay display, bool engineCurrent = false)
    {
        if (update == null)
            return null;
        // A reported success time wins over any status, even a failed one. The newer failed
        // attempt then surfaces through UpdateAttempt instead.
        if (update.LastSuccessfulUpdateUtc is { } updated)
            return TimeText.DateTime(updated, display); // the long date and time of the day in the user's display
        // This check must come before the plain failed text, or engineCurrent would never be
        // reached.
        if (UpdateFailed(update) && engineCurrent)
            return EngineCurrentText; // up to date by version, only the time not reported
        if (UpdateFailed(update))
            return "No successful update reported"; // the failed attempt has its own line and stamp
        return update.LastUpdateUtc is { } at
            ? TimeText.DateTime(at, display)
            : (update.Status == null ? null : Word(update.Status)); // no time at all: the reported status stands in
    }

    /// <summary>
    /// The last update attempt as its own line (`Last try date time`, with "failed"
    /// appended when the attempt failed). Shown when an attempt time was reported and that
    /// attempt is newer than the last successful update, or - with no successful update
    /// reported - when it failed. With <paramref name="engineCurrent"/> it needs a reported
    /// successful update. Null otherwise.
    /// </summary>
    public static string? UpdateAttempt(GuiLastUpdate? update, TimeDisplay display, bool engineCurrent = false)
    {
        // Without an attempt time there is nothing to date, so there is no attempt line.
        if (update?.LastUpdateUtc is not { } attempt)
            return null;
        // With engineCurrent, the attempt line appears only next to a reported success time.
        if (engineCurrent && update.LastSuccessfulUpdateUtc == null)
            return null;
        var failed = UpdateFailed(update);
        // With a success at 10:00, an attempt at 09:00 is hidden and one at 11:00 is shown. With
        // no success time, a non-failed attempt is already the main line in Update, so only a
        // failed one gets its own line.
        if (update.LastSuccessfulUpdateUtc is { } success ? attempt <= success : !failed)
            return null;
        return Join(" ", "Last try", TimeText.DateTime(attempt, display), failed ? "failed" : null);
    }

    /// <summary>
    /// Status severity of the engine update readout: warning (<see cref="UiStatus.Warn"/>)
    /// when the last update attempt failed and - with no successful update reported, no
    /// attempt time reported, or the attempt newer than the last successful update; with
    /// <paramref name="engineCurrent"/> a successful update must also have been reported.
    /// Neutral (<see cref="UiStatus.Neutral"/>) otherwise, including when the server reports
    /// no update at all.
    /// </summary>
    public static UiStatus UpdateStatus(GuiLastUpdate? update, bool engineCurrent = false)
    {
        // Warns in the same cases where UpdateAttempt shows a failed attempt. It also warns on a
        // failed status that has a success time but no attempt time.
        return update is not null
            && UpdateFailed(update)
            && (!engineCurrent || update.LastSuccessfulUpdateUtc != null)
            && (update.LastSuccessfulUpdateUtc is not { } successful
                || update.LastUpdateUtc is not { } last
                || last > successful)
                ? UiStatus.Warn
                : UiStatus.Neutral;
    }

    /// <summary>
    /// True when the last update attempt failed - the criterion <see cref="UpdateStatus"/>,
    /// <see cref="Update"/> and <see cref="UpdateAttempt"/> branch on: a status word that
    /// contains "error" or "fail" (case-insensitive).
    /// </summary>
    private static bool UpdateFailed(GuiLastUpdate update)
    {
        var status = update.Status;
        // A substring match, so "Failed", "Failure" and "Errors" all count as failed.
        return !string.IsNullOrWhiteSpace(status)
               && (status.Contains("error", StringComparison.OrdinalIgnoreCase)
                   || status.Contains("fail", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The word view of a reported status label ("Succeeded.", "InProgress") for the
    /// detail lines: vendor prefix dropped, trailing dot removed, first letter up.
    /// </summary>
    private static string? Word(string? text)
    {
        // The trim comes before the dot is removed, so "succeeded. " becomes "Succeeded".
        var word = VendorText.Strip(text ?? string.Empty).Trim().TrimEnd('.');
        // Only the first letter changes, so "InProgress" stays as written.
        return word.Length == 0 ? null : char.ToUpperInvariant(word[0]) + word[1..];
    }

    /// <summary>
    /// Concatenates two optional parts with the usual interpunct between them ("A · B");
    /// with one of them null it returns the other as it is, with both null null.
    /// </summary>
    private static string? Dotted(string? first, string? second) => first == null ? second : second == null ? first : first + " · " + second;

    /// <summary>Joins the reported parts with the given separator, skipping empty ones.</summary>
    private static string Join(string separator, params string?[] parts) => string.Join(separator, Array.FindAll(parts, p => !string.IsNullOrWhiteSpace(p)));
}
