using Guardian.Components;

namespace Guardian.Models.Overview;

/// <summary>
/// Display-ready component row for the overview card.
/// </summary>
public sealed record OverviewComponentRow(string Name, UiStatus Status, string StatusText, string Version)
{
    /// <summary>
    /// Leaves out the version part when Version is null or whitespace.
    /// </summary>
    public override string ToString()
        => string.IsNullOrWhiteSpace(Version)
            ? $"{Name}, {StatusText}"
            : $"{Name}, {StatusText}, version {Version}";
}
