using Patch.Management.Core.Timing;
using Quartz;

namespace Patch.Management.Server.Timing;

/// <summary>The server's job keys and timings.</summary>
public static class ServerTimings
{
    /// <summary>The job that uploads the client catalogue to the cloud.</summary>
    public static readonly JobKey ClientDataUploadJob = new("client-data-upload", "cloud");
    public static readonly TimeSpan ClientDataUploadInterval = TimeSpan.FromMinutes(15);

    /// <summary>The job that authorizes this server at the cloud and keeps its LAN keys current.</summary>
    public static readonly JobKey AuthorizeJob = new("authorize", "cloud");
    public static readonly TimeSpan AuthorizeInterval = TimeSpan.FromMinutes(15);

    /// <summary>The job that fills the package catalogue (and the package files) from the cloud's packages.</summary>
    public static readonly JobKey PackageSyncJob = new("package-sync", "cloud");
    public static readonly TimeSpan PackageSyncInterval = TimeSpan.FromMinutes(30);

    /// <summary>The job that uploads the clients' package results.</summary>
    public static readonly JobKey PackageStatusUploadJob = new("package-status-upload", "cloud");
    public static readonly TimeSpan PackageStatusUploadInterval = TimeSpan.FromMinutes(5);

    /// <summary>The job that relays the hosts' reboot state reports.</summary>
    public static readonly JobKey RebootStateRelayJob = new("reboot-state-relay", "cloud");
    public static readonly TimeSpan RebootStateRelayInterval = TimeSpan.FromMinutes(1);

    /// <summary>The WU cloud jobs (their streams: policy, inventory, content-state, events, signature-result).</summary>
    public static readonly JobKey WuPolicyJob = new("wu-policy", "wu");
    public static readonly TimeSpan WuPolicyInterval = TimeSpan.FromMinutes(15);
    public static readonly JobKey WuInventoryUploadJob = new("wu-inventory-upload", "wu");
    public static readonly TimeSpan WuInventoryUploadInterval = TimeSpan.FromMinutes(15);
    public static readonly JobKey WuContentStateJob = new("wu-content-state", "wu");
    public static readonly TimeSpan WuContentStateInterval = TimeSpan.FromMinutes(15);
    public static readonly JobKey WuEventUploadJob = new("wu-event-upload", "wu");
    public static readonly TimeSpan WuEventUploadInterval = TimeSpan.FromMinutes(5);
    /// <summary>The signature-result stream's job; none runs under it in this build (README, "Not yet in the build").</summary>
    public static readonly JobKey WuLabVerifierJob = new("wu-lab-verifier", "wu");

    /// <summary>How often the whole WU inventory and the whole cache state go up, instead of what changed.</summary>
    public static readonly TimeSpan WuInventoryFullInterval = TimeSpan.FromHours(24);
    public static readonly TimeSpan WuContentStateFullInterval = TimeSpan.FromHours(24);

    /// <summary>A WU stream the cloud answered 429/503: the waits before its next try.</summary>
    public static readonly Backoff WuRetryBackoff = new(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(30));

    /// <summary>The WU plane the cloud does not serve (404, non-JSON): the growing pause of all its streams.</summary>
    public static readonly Backoff WuNotCapableBackoff = new(TimeSpan.FromMinutes(15), TimeSpan.FromHours(24));

    /// <summary>The pause of the WU plane after a 409.</summary>
    public static readonly TimeSpan WuConflictPause = TimeSpan.FromHours(1);

    /// <summary>A cloud job whose run failed runs again after these waits, growing with each failure in a row.</summary>
    public static readonly Backoff CloudJobRetry = new(TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(30));

    /// <summary>The Retry-After span of a backup route while the backup catalogue is not ready.</summary>
    public static readonly TimeSpan BackupUnavailableRetryMin = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan BackupUnavailableRetryMax = TimeSpan.FromSeconds(120);

    /// <summary>The Retry-After span of a device refused while its ingest slot is taken.</summary>
    public static readonly TimeSpan BackupBusyRetryMin = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan BackupBusyRetryMax = TimeSpan.FromSeconds(30);

    /// <summary>How long a device stays pending before it is refused as unknown (and enrolls again).</summary>
    public static readonly TimeSpan BackupPendingLifetime = TimeSpan.FromDays(7);

    /// <summary>How often a device's last_seen_at is written at most.</summary>
    public static readonly TimeSpan BackupLastSeenWrite = TimeSpan.FromMinutes(5);
}
