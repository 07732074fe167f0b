using Microsoft.Extensions.Logging;
using Patch.Management.Core.Helpers.AssemblyPath;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// The durable record of the release this host installs (<c>json\wu\wu-install.json</c>): the one truth
/// of the install phase, which the inventory reports and the restart cycle follows.
/// </summary>
public sealed class WuInstallStateStore : WuJsonStore<WuInstallState>
{
    public WuInstallStateStore(IAssemblyPathHelper assemblyPath, ILogger<WuInstallStateStore> logger)
        : base(Path.Combine(assemblyPath.GetAssemblyDirectoryPath(), "json", "wu"), "wu-install.json", logger) { }
}

/// <summary>One release's install: its phase and counters, and the boot it waits past.</summary>
public sealed class WuInstallState
{
    /// <summary>idle, staging, installing, pending_reboot, verifying, installed, blocked or failed.</summary>
    public string Phase { get; set; } = WuInstallEngine.Idle;
    public DateTimeOffset? PhaseEnteredAt { get; set; }
    public long ReleaseId { get; set; }
    public string? Kb { get; set; }
    public int? TargetUbr { get; set; }
    public List<int> LineBuilds { get; set; } = [];
    /// <summary>The server's retry generation; a new one starts the release's counters again.</summary>
    public int RetryGeneration { get; set; }
    /// <summary>Failed runs that count against <see cref="WuInstallLimits.MaxAttempts"/>.</summary>
    public int Attempts { get; set; }
    /// <summary>Runs put off while Windows servicing was busy.</summary>
    public int BusyRetries { get; set; }
    /// <summary>Events the outbox dropped when full.</summary>
    public int DroppedEvents { get; set; }
    /// <summary>Why the phase is blocked or failed.</summary>
    public string? Reason { get; set; }
    /// <summary>The last servicing exit code, as "0x" and eight hex digits.</summary>
    public string? Code { get; set; }
    /// <summary>The restart cycle an install that needs a restart opened.</summary>
    public string? Cycle { get; set; }
    /// <summary>The boot the install ran in; a restart shows as another one.</summary>
    public int? BootId { get; set; }
    public DateTimeOffset? LastBoot { get; set; }
}
