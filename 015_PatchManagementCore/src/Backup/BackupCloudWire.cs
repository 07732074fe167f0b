namespace Patch.Management.Core.Backup;

/// <summary>The backup policy the PM cloud sets for the server's off-site replication.</summary>
public sealed class BackupCloudPolicyResponse
{
    public BackupCloudWan? Wan { get; set; }
}

/// <summary>The cloud's caps on the server's WAN traffic; 0 means no cap.</summary>
public sealed class BackupCloudWan
{
    public int MaxKbps { get; set; }
    public int DailyMb { get; set; }
    public int MonthlyMb { get; set; }
    public BackupCloudWindow? Window { get; set; }
}

/// <summary>When replication may run: <c>HH:MM</c> from and to, in UTC or in the vessel's local time.</summary>
public sealed class BackupCloudWindow
{
    /// <summary><c>utc</c> or <c>vessel_local</c>.</summary>
    public string? TimeBase { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    /// <summary>The vessel's offset from UTC in minutes, when the policy knows it.</summary>
    public int? VesselUtcOffsetMin { get; set; }
}

/// <summary>The states of the server's cloud replication.</summary>
public static class BackupCloudStates
{
    public const string Off = "off";
    public const string NotConfigured = "not_configured";
    public const string Ok = "ok";
    public const string Replicating = "replicating";
    public const string Behind = "behind";
    public const string Paused = "paused";
    public const string Error = "error";

    public static readonly string[] All = [Off, NotConfigured, Ok, Replicating, Behind, Paused, Error];
}
