using Patch.Management.Core.Timing;
using Quartz;

namespace Patch.Management.Client.Timing;

/// <summary>
/// The client service's fixed waits and intervals, and the keys of its scheduled jobs (the keys
/// <see cref="Patch.Management.Core.Jobs.IJobKicks"/> runs a job early by).
/// </summary>
public static class ClientTimings
{
    /// <summary>The package sync interval when the settings give none (the server's default).</summary>
    public static readonly TimeSpan DefaultPackages = TimeSpan.FromHours(4);

    /// <summary>Wait between two packages' installers.</summary>
    public static readonly TimeSpan PackagePause = TimeSpan.FromSeconds(30);

    /// <summary>Wait before asking again for a package list the server did not give.</summary>
    public static readonly TimeSpan PackageListRetry = TimeSpan.FromSeconds(5);

    /// <summary>How long one sync keeps asking for the package list.</summary>
    public static readonly TimeSpan PackageListRetryWindow = TimeSpan.FromMinutes(1);

    /// <summary>Retries of a download within one sync (at most ten tries).</summary>
    public static readonly Backoff DownloadBackoff = new(TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(2));

    /// <summary>A package file the server answered with 404 is asked for again after this backoff.</summary>
    public static readonly Backoff MissingFileBackoff = new(TimeSpan.FromMinutes(10), TimeSpan.FromDays(1));

    /// <summary>How often the tray watchdog checks that the tray runs.</summary>
    public static readonly TimeSpan SystemTray = TimeSpan.FromMinutes(1);

    /// <summary>The shortest Retry-After the client honours from the server's WU answers.</summary>
    public static readonly TimeSpan WuRetryAfterMin = TimeSpan.FromSeconds(30);

    /// <summary>How often a server that is not capable of Windows Update is asked again.</summary>
    public static readonly TimeSpan WuServerNotCapableProbe = TimeSpan.FromHours(6);

    /// <summary>How often the Windows Update run (inventory, policy, install) goes.</summary>
    public static readonly TimeSpan Wu = TimeSpan.FromHours(1);

    /// <summary>How often the restarts (the operator's requests, the install's cycle) are driven.</summary>
    public static readonly TimeSpan WuReboot = TimeSpan.FromMinutes(1);

    public static readonly JobKey PackageSyncJob = new("PackageSync", "client");
    public static readonly JobKey SystemTrayJob = new("SystemTray", "client");
    public static readonly JobKey BackupRunJob = new("BackupRun", "client");
    public static readonly JobKey BackupProbeJob = new("BackupProbe", "client");
    public static readonly JobKey BackupRestoreJob = new("BackupRestore", "client");
    public static readonly JobKey WuJob = new("WindowsUpdate", "client");
    public static readonly JobKey WuRebootJob = new("WindowsUpdateReboot", "client");

    /// <summary>The package sync interval: the settings' seconds, or <see cref="DefaultPackages"/> when they give none.</summary>
    public static TimeSpan Packages(int seconds) => seconds > 0 ? TimeSpan.FromSeconds(seconds) : DefaultPackages;
}
