namespace Guardian.Models.Overview;

/// <summary>
/// A status line shown on the Overview: a status level and its display text.
/// </summary>
public sealed record OverviewStatusLine(Components.UiStatus Status, string Text)
{
    /// <summary>
    /// Returns only Text, so bindings without a template display the message alone.
    /// </summary>
    public override string ToString() => Text;
}
