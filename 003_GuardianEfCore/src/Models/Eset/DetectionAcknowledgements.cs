using System.Collections.Generic;

namespace Guardian.EfCore.Models.Eset;

/// <summary>
/// Active acknowledgements for one client, keyed by log Id per category.
/// </summary>
public sealed class DetectionAcknowledgements
{
    /// <summary>
    /// The key is the log row Id. A log without an acknowledgement has no entry.
    /// </summary>
    public Dictionary<long, Acknowledgement> Virus   { get; init; } = new();
    public Dictionary<long, Acknowledgement> Url     { get; init; } = new();
    public Dictionary<long, Acknowledgement> DevCtrl { get; init; } = new();
    public Dictionary<long, Acknowledgement> Epfw    { get; init; } = new();
}
