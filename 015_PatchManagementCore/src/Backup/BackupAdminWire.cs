namespace Patch.Management.Core.Backup;

// The admin pipe of the PM server (Albetro.PatchManagement.ServerAdmin): one request of at most 16 KiB,
// one answer of at most 1 MiB, both one JSON object in BackupJson. Only SYSTEM and Administrators reach
// the pipe; every change is audited under the caller's identity.

/// <summary>
/// One admin request. <see cref="Op"/> is one of <c>devices</c>, <c>approve</c> / <c>revoke</c>
/// (<see cref="DeviceId"/>), <c>adopt</c> (the pending <see cref="DeviceId"/> into the old <see cref="OtherId"/>),
/// <c>holds</c>, <c>hold_release</c> / <c>hold_reject</c> (<see cref="HoldId"/>), <c>config</c>,
/// <c>config_set</c> (<see cref="Name"/> with <see cref="Number"/> or <see cref="Text"/>, neither: back to the
/// default), <c>restart</c>, <c>operator_restore</c> (<see cref="DeviceId"/>, <see cref="Mode"/> copy or replace,
/// <see cref="Reason"/>, <see cref="Revisions"/>), <c>audit</c> (the newest records of the audit log). A change's
/// <see cref="Reason"/> goes into its audit record. One device's backup is read (<see cref="DeviceId"/>) as its own
/// routes read it: <c>roots</c>, <c>files</c> (<see cref="RootId"/>, paged by <see cref="After"/> and
/// <see cref="Limit"/>), <c>revisions</c> (<see cref="FileId"/>, paged by <see cref="Cursor"/>), <c>deleted</c>
/// (<see cref="RootId"/>, <see cref="Cursor"/>).
/// </summary>
public sealed class BackupAdminRequest
{
    public string Op { get; set; } = string.Empty;
    public string? DeviceId { get; set; }
    public string? OtherId { get; set; }
    public string? HoldId { get; set; }
    public string? Name { get; set; }
    public long? Number { get; set; }
    public string? Text { get; set; }
    public string? Mode { get; set; }
    public string? Reason { get; set; }
    public List<long>? Revisions { get; set; }
    public string? RootId { get; set; }
    public long? FileId { get; set; }
    public long? After { get; set; }
    public int? Limit { get; set; }
    public string? Cursor { get; set; }
}

/// <summary>The answer: <see cref="Ok"/> with <c>accepted</c>, or the code of the refusal, and what was asked for.</summary>
public sealed class BackupAdminResponse
{
    public bool Ok { get; set; }
    public string Code { get; set; } = string.Empty;
    public List<BackupAdminDevice>? Devices { get; set; }
    public List<BackupAdminHold>? Holds { get; set; }
    public List<BackupAdminConfigValue>? Config { get; set; }
    public bool? RestartRequired { get; set; }
    public BackupOperatorRestore? Restore { get; set; }
    public List<BackupAdminAuditEntry>? Audit { get; set; }
    public List<BackupAdminRoot>? Roots { get; set; }
    public List<BackupFileItem>? Files { get; set; }
    /// <summary>The <c>after</c> of the next page of <see cref="Files"/>; null on the last.</summary>
    public long? NextAfter { get; set; }
    public List<BackupRevisionItem>? Revisions { get; set; }
    public List<BackupDeletedItem>? Deleted { get; set; }
    /// <summary>The cursor of the next page of <see cref="Revisions"/> or <see cref="Deleted"/>; null on the last.</summary>
    public string? Next { get; set; }
}

/// <summary>A backed-up folder of one device, its names opened from the store.</summary>
public sealed class BackupAdminRoot
{
    public string RootId { get; set; } = string.Empty;
    /// <summary><c>fixed</c> or <c>known_folder</c>.</summary>
    public string Kind { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? OwnerName { get; set; }
}

/// <summary>One record of the backup audit log: who did what, to what, how it went, and why.</summary>
public sealed class BackupAdminAuditEntry
{
    public long Seq { get; set; }
    public string? At { get; set; }
    public string? Name { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string Result { get; set; } = string.Empty;
    public string? Detail { get; set; }
}

public sealed class BackupAdminDevice
{
    public string DeviceId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Hostname { get; set; }
    public string? AgentVersion { get; set; }
    public string? KeyThumbprint { get; set; }
    public long EnrolledMs { get; set; }
    public long? LastSeenMs { get; set; }
}

public sealed class BackupAdminHold
{
    public string HoldId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string RootId { get; set; } = string.Empty;
    /// <summary><c>mass_delete</c> or <c>root_missing</c>.</summary>
    public string Kind { get; set; } = string.Empty;
    public int LiveCount { get; set; }
    public long CreatedMs { get; set; }
}
