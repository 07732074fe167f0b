using Patch.Management.Core.Backup;
using Patch.Management.Core.Helpers.IPC;
using Patch.Management.Core.Reboot;

namespace Patch.Management.Core.Models;

/// <summary>
/// The client service's answer to GET_STATUS on its tray pipe: the link to the PM server, the
/// packages and the Windows Update, backup and restart parts.
/// </summary>
public class ClientStatusResponse
{
    public bool ServiceRunning { get; set; }
    /// <summary>True when the last contact with the server was answered.</summary>
    public bool Connected { get; set; }
    public string? ServerAddress { get; set; }
    /// <summary>The reachability verdict: "answered", "pending", or why there is no contact.</summary>
    public string? Contact { get; set; }
    /// <summary>When the verdict was decided; null while it is pending.</summary>
    public DateTime? ContactAtUtc { get; set; }
    public string? Version { get; set; }
    public DateTime Timestamp { get; set; }
    public List<PackageActivity> Packages { get; set; } = new();
    public WuTrayStatus? Wu { get; set; }
    public BackupTrayStatus? Backup { get; set; }
    /// <summary>The administrator's restart request; null when none is pending.</summary>
    public RebootTrayStatus? Reboot { get; set; }
}
