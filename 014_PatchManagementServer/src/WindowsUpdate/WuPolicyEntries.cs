namespace Patch.Management.Server.WindowsUpdate;

/// <summary>Host-group override: hosts matching the patterns run the named wu_mode/install_mode
/// instead of the server's configured defaults. Rings arrive as cloud-issued host groups and run
/// under the same channel and wu_mode rules as every other host.</summary>
public sealed class WuHostGroup
{
    /// <summary>
    /// Every field is nullable or defaulted, so a group missing from the document leaves the
    /// server's defaults in force for that field.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>Glob patterns over the hostname, case-insensitive, same family as exemptions.</summary>
    public IReadOnlyList<string> Patterns { get; init; } = Array.Empty<string>();

    public string? WuMode { get; init; }

    public string? InstallMode { get; init; }

    /// <summary>Re-reboot handling for the pending-reboot branch of this host's install_mode.</summary>
    public WuRebootFields? Reboot { get; init; }

    /// <summary>Deployment ring name (opaque to this product beyond grouping reporting).</summary>
    public string? Ring { get; init; }

    public bool? InteractiveCommands { get; init; }

    public bool? AllowUserReboot { get; init; }

    public bool? UnattendedRebootOk { get; init; }

    /// <summary>Never combined with other work.</summary>
    public bool? Exclusive { get; init; }

    /// <summary>Content download LAN cap in Mbps.</summary>
    public int? LanCapMbps { get; init; }
}

/// <summary>
/// Optional reboot settings for one host group; a null field gives no value for that setting.
/// </summary>
public sealed class WuRebootFields
{
    public string? Mode { get; init; }

    public int? MaxDeferrals { get; init; }

    public int? DeferHours { get; init; }

    public int? DeadlineHoursAfterInstall { get; init; }

    public int? WarnMinutes { get; init; }
}

/// <summary>
/// An exemption has both a release id and a KB; either one may be absent. ExpiresAt is not nullable
/// and reads as the default DateTimeOffset when the document leaves it out.
/// </summary>
public sealed class WuPolicyExemption
{
    public string? HostnamePattern { get; init; }

    public string? Scope { get; init; }

    public long? ReleaseId { get; init; }

    public string? Kb { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }
}

/// <summary>
/// ReleaseId and RetryGeneration are not nullable, so an entry the document omits them from reads
/// as zero.
/// </summary>
public sealed class WuPolicyHostOverride
{
    public string? Hostname { get; init; }

    public long ReleaseId { get; init; }

    public int RetryGeneration { get; init; }
}

/// <summary>Agent-executable host control. Never a raw registry, setting, or command string.</summary>
public sealed class WuPolicyHostAction
{
    public string? ActionUid { get; init; }

    public string? Hostname { get; init; }

    public string? Action { get; init; }

    /// <summary>
    /// NotAfterUtc is not nullable; an omitted value deserializes as DateTimeOffset's minimum.
    /// </summary>
    public DateTimeOffset NotAfterUtc { get; init; }

    public string? IssuedBy { get; init; }
}

public sealed class WuPolicyOneTimeReboot
{
    public string? ActionUid { get; init; }

    public string? Hostname { get; init; }

    public DateTimeOffset NotAfterUtc { get; init; }

    public string? IssuedBy { get; init; }
}

/// <summary>
/// One rollback entry; Scope, Ring and Hostname are all optional strings that say what it applies
/// to.
/// </summary>
public sealed class WuPolicyRollback
{
    public string? ActionUid { get; init; }

    public string? Scope { get; init; }

    public string? Ring { get; init; }

    public string? Hostname { get; init; }

    public long ReleaseId { get; init; }

    public string? Kb { get; init; }

    public string? Line { get; init; }

    /// <summary>
    /// TargetUbr is not nullable, so an entry without it reads as zero.
    /// </summary>
    public int TargetUbr { get; init; }

    public string? IssuedBy { get; init; }

    public DateTimeOffset NotAfterUtc { get; init; }
}

/// <summary>One maintenance window of a host.</summary>
public sealed class WuPolicyMaintenanceSlot
{
    public string? Hostname { get; init; }

    /// <summary>
    /// From and To are not nullable and carry their offsets; nothing here checks that From is
    /// before To.
    /// </summary>
    public DateTimeOffset From { get; init; }

    public DateTimeOffset To { get; init; }
}
