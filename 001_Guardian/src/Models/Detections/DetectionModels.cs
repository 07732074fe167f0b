using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Components;

namespace Guardian.Models.Detections;

/// <summary>
/// One tab of the Detections page. The instances are fixed, so tabs compare by reference; Key is the
/// kind filter sent to the server for the detection tabs.
/// </summary>
public sealed class DetectionTab
{
    public static readonly DetectionTab All = new("All", GuiDetectionKind.All);
    public static readonly DetectionTab Threats = new("Threats", GuiDetectionKind.Threat);
    public static readonly DetectionTab Web = new("Web", GuiDetectionKind.Web);
    public static readonly DetectionTab Device = new("Device", GuiDetectionKind.Device);
    public static readonly DetectionTab Edr = new("EDR", "edr", isEdr: true);
    public static readonly DetectionTab Actions = new("Actions taken", "actions", isActions: true);

    private DetectionTab(string title, string key, bool isEdr = false, bool isActions = false)
    {
        Title = title;
        Key = key;
        IsEdr = isEdr;
        IsActions = isActions;
    }

    public string Title { get; }
    public string Key { get; }
    public bool IsEdr { get; }
    public bool IsActions { get; }

    public override string ToString() => Title;
}

/// <summary>One detection as the table shows it.</summary>
public sealed record DetectionRow(
    DateTime TimeUtc,
    string Name,
    string? ObjectUri,
    string Computer,
    string FoundBy,
    string ActionText,
    UiStatus ActionStatus,
    string AcknowledgedText)
{
    public static DetectionRow From(GuiDetection d)
    {
        var action = string.IsNullOrWhiteSpace(d.Action)
            ? d.Handled is false ? "No action" : "Unknown"
            : d.Action.Trim();

        return new DetectionRow(
            d.TimeUtc,
            string.IsNullOrWhiteSpace(d.Name) ? "Unknown detection" : d.Name.Trim(),
            string.IsNullOrWhiteSpace(d.ObjectUri) ? null : d.ObjectUri.Trim(),
            string.IsNullOrWhiteSpace(d.Computer) ? "Unknown computer" : d.Computer.Trim(),
            d.FoundBy?.Trim() ?? string.Empty,
            action,
            d.Handled is true ? UiStatus.Ok : d.Handled is false ? UiStatus.Warn : UiStatus.Neutral,
            d.Acknowledged ? (string.IsNullOrWhiteSpace(d.Ack?.Actor) ? "Yes" : "Yes, by " + d.Ack!.Actor!.Trim()) : "No");
    }
}

/// <summary>One acknowledgement as the Actions tab shows it.</summary>
public sealed record AcknowledgementRow(
    DateTime CreatedAtUtc,
    string Actor,
    string Source,
    string Reason,
    string Comment,
    string LogsText)
{
    public static AcknowledgementRow From(GuiAcknowledgement a) => new(
        a.CreatedAtUtc,
        string.IsNullOrWhiteSpace(a.Actor) ? "Unknown" : a.Actor.Trim(),
        string.IsNullOrWhiteSpace(a.Source) ? "Unknown" : a.Source.Trim(),
        a.Reason?.Trim() ?? string.Empty,
        a.Comment?.Trim() ?? string.Empty,
        a.MatchedCount == a.LogCount ? $"{a.LogCount}" : $"{a.MatchedCount} of {a.LogCount}");
}
