using System;

namespace Guardian.Server.Service.Models.Gui;

/// <summary>
/// One acknowledgement event shaped for the GUI.
/// </summary>
public class GuiAcknowledgement
{
    /// <summary>Identifier of the acknowledgement.</summary>
    public string AckId { get; set; } = "";

    /// <summary>UTC time the ack was recorded.</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>
    /// Actor, source and comment stay null when not recorded; the GUI has to handle their absence.
    /// </summary>
    public string? Actor { get; set; }
    public string? Source { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// Defaults to empty rather than null, so a serialized ack always carries a reason string.
    /// </summary>
    public string Reason { get; set; } = "";

    /// <summary>
    /// Logs covered by the acknowledgement.
    /// </summary>
    public int LogCount { get; set; }

    /// <summary>
    /// Matched detections covered by the acknowledgement.
    /// </summary>
    public int MatchedCount { get; set; }
}
