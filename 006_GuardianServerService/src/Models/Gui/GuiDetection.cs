namespace Guardian.Server.Service.Models.Gui;

/// <summary>One detection row shaped for the GUI. <see cref="Kind"/> groups
/// threats, web finds and devices under one list.</summary>
public class GuiDetection
{
    /// <summary>UTC timestamp of the finding.</summary>
    public DateTime TimeUtc { get; set; }
    /// <summary>
    /// Plain display string for the computer the finding came from.
    /// </summary>
    public string Computer { get; set; } = "";
    /// <summary>One of: threat | web | device | other. See <see cref="GuiDetectionKind"/>.</summary>
    public string Kind { get; set; } = "";
    /// <summary>Threat / domain / device name.</summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Empty when the finding has no object location.
    /// </summary>
    public string ObjectUri { get; set; } = "";
    /// <summary>Who/what found it.</summary>
    public string FoundBy { get; set; } = "";
    /// <summary>The action name, or empty when none was applied.</summary>
    public string Action { get; set; } = "";
    /// <summary>True when an action was applied.</summary>
    public bool? Handled { get; set; }
    /// <summary>True when an acknowledgement covers this finding.</summary>
    public bool Acknowledged { get; set; }
    /// <summary>Embedded ack record when <see cref="Acknowledged"/> is true; null otherwise.</summary>
    public GuiDetectionAck? Ack { get; set; }
}

/// <summary>Slice of an acknowledgement attached to a detection
/// (so the GUI can show "Acknowledged by …").</summary>
public class GuiDetectionAck
{
    /// <summary>
    /// Carries only who acknowledged, when, from where and why, without the counts that
    /// GuiAcknowledgement holds.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
    public string? Actor { get; set; }
    public string? Source { get; set; }
    public string? Comment { get; set; }
}

/// <summary>Detection kinds and the filter values accepted for the detection list.</summary>
public static class GuiDetectionKind
{
    /// <summary>Every detection, no filter.</summary>
    public const string All = "all";
    public const string Threat = "threat";
    public const string Web = "web";
    public const string Device = "device";
    /// <summary>
    /// Valid as a row kind but not accepted by ParseFilter, so a request filtering on "other" gets
    /// null.
    /// </summary>
    public const string Other = "other";

    /// <summary>All when empty; the filter when known; null otherwise.</summary>
    public static string? ParseFilter(string? kind)
        => string.IsNullOrWhiteSpace(kind)
            ? All
            : kind.Trim().ToLowerInvariant() switch
            {
                All => All,
                Threat => Threat,
                Web => Web,
                Device => Device,
                _ => null
            };
}
