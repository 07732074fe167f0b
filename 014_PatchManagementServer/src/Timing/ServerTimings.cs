using Quartz;

namespace Patch.Management.Server.Timing;

/// <summary>The server's job keys and timings.</summary>
public static class ServerTimings
{
    /// <summary>The job that uploads the client catalogue to the cloud.</summary>
    public static readonly JobKey ClientDataUploadJob = new("client-data-upload", "cloud");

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
