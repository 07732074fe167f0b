using Guardian.Components;

namespace Guardian.Models.Overview;

/// <summary>
/// Display-ready recent detection row for the overview card.
/// </summary>
public sealed record OverviewDetectionRow(
    string Name,
    string ObjectUri,
    string Computer,
    string FoundBy,
    string ActionText,
    UiStatus ActionStatus,
    string WhenText,
    string MetaText)
{
    /// <summary>
    /// One-line summary; ObjectUri, FoundBy, ActionStatus and MetaText are left out.
    /// </summary>
    public override string ToString() => $"{Name} on {Computer}, {ActionText}, {WhenText}";
}
