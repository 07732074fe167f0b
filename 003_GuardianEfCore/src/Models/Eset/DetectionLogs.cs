using System.Collections.Generic;

namespace Guardian.EfCore.Models.Eset;

/// <summary>Which log categories a detection query should read.</summary>
public sealed class DetectionLogSelection
{
    public bool Virus   { get; init; }
    public bool Url     { get; init; }
    public bool DevCtrl { get; init; }
    public bool Hips    { get; init; }
    public bool Epfw    { get; init; }

    /// <summary>
    /// Returns a new instance on every access, with all five categories enabled.
    /// </summary>
    public static DetectionLogSelection All => new()
    {
        Virus = true, Url = true, DevCtrl = true, Hips = true, Epfw = true
    };
}

/// <summary>Recent detection events across ALL clients, queried once for the consumer.</summary>
public sealed class RecentDetectionLogs
{
    /// <summary>
    /// Initialised empty, so a category that was not read yields an empty list rather than null.
    /// </summary>
    public List<VirusLog>   VirusLogs   { get; init; } = new();
    public List<UrlLog>     UrlLogs     { get; init; } = new();
    public List<DevCtrlLog> DevCtrlLogs { get; init; } = new();
    public List<HipsLog>    HipsLogs    { get; init; } = new();
    public List<EpfwLog>    EpfwLogs    { get; init; } = new();

    /// <summary>ClientId → Hostname. Fetched in the same pass so callers need no extra queries.</summary>
    public Dictionary<long, string> HostnamesByClientId { get; init; } = new();
}
