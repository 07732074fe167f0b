namespace Patch.Management.Core.Backup;

// What the PM client service answers the tray's backup commands with (BackupTrayContract). Plain classes
// with setters: also built for net48 (the trays).

/// <summary>One answer: <see cref="Ok"/> with <c>accepted</c> and the part the command asked for, or a refusal code.</summary>
public sealed class BackupTrayResponse
{
    public bool Ok { get; set; }
    public string Code { get; set; } = string.Empty;
    public BackupTrayStatus? Status { get; set; }
    public long? RunAtMs { get; set; }
    public long? PausedUntilMs { get; set; }
    public List<BackupTrayRoot>? Roots { get; set; }
    public List<BackupTrayEntry>? Entries { get; set; }
    public List<BackupTrayVersion>? Versions { get; set; }
    public List<BackupTrayDeleted>? Deleted { get; set; }
    /// <summary>The cursor of the next page of a list; null on the last.</summary>
    public string? Next { get; set; }
    public BackupTrayRestore? Restore { get; set; }
    public List<BackupTrayNotice>? Notices { get; set; }
    public BackupTrayDiag? Diag { get; set; }

    public static BackupTrayResponse Accepted() => new() { Ok = true, Code = "accepted" };

    public static BackupTrayResponse Refused(string code) => new() { Ok = false, Code = code };
}

/// <summary>The backup part of the client's status: engine state, counts, quota, roots and policy limits.</summary>
public sealed class BackupTrayStatus
{
    /// <summary><c>idle</c>, <c>paused</c>, <c>not_licensed</c>, <c>server_unreachable</c>, <c>quota_exceeded</c> …</summary>
    public string State { get; set; } = string.Empty;
    public long? LastRunMs { get; set; }
    public long? LastSuccessMs { get; set; }
    public string? LastOutcome { get; set; }
    public long PendingFiles { get; set; }
    public long PendingBytes { get; set; }
    public long LockedFiles { get; set; }
    public long UnreadableFiles { get; set; }
    public long RefusedRoots { get; set; }
    public long? QuotaBytes { get; set; }
    public long? QuotaUsedBytes { get; set; }
    public long? PausedUntilMs { get; set; }
    public long? NextRunMs { get; set; }
    public List<BackupTrayRoot>? Roots { get; set; }
    public BackupTrayRestore? Restore { get; set; }
    public BackupTrayCloud? Cloud { get; set; }
    public BackupTrayPolicy? Policy { get; set; }
    public int NoticesUnread { get; set; }
    public bool Licensed { get; set; }
    public bool Running { get; set; }
}

public sealed class BackupTrayRoot
{
    public string RootId { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    /// <summary><c>known_folder</c> or <c>fixed</c>.</summary>
    public string? Kind { get; set; }
    public string? State { get; set; }
}

/// <summary>A file or folder of a root as the device's index knows it.</summary>
public sealed class BackupTrayEntry
{
    public long EntryId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Dir { get; set; }
    public long? Size { get; set; }
    public long MtimeMs { get; set; }
    public string? State { get; set; }
}

public sealed class BackupTrayVersion
{
    public long RevisionId { get; set; }
    public int Seq { get; set; }
    public long Size { get; set; }
    public long MtimeMs { get; set; }
    public long CommittedMs { get; set; }
    public string? Location { get; set; }
}

public sealed class BackupTrayDeleted
{
    public long FileId { get; set; }
    public string? Path { get; set; }
    public long DeletedMs { get; set; }
    public long RevisionId { get; set; }
    public long Size { get; set; }
    public long MtimeMs { get; set; }
}

/// <summary>One restore; the names and paths are filled only for its requester or an administrator.</summary>
public sealed class BackupTrayRestore
{
    public string RestoreId { get; set; } = string.Empty;
    public string? State { get; set; }
    public string? Mode { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
    public string? Error { get; set; }
    public string? FinalName { get; set; }
    public string? TargetPath { get; set; }
    public string? ConflictName { get; set; }
    /// <summary>Whether a changed file was kept as a conflict copy; null until the restore is done.</summary>
    public bool? ConflictKept { get; set; }
    public string? OperatorRestoreId { get; set; }
}

/// <summary>A notice about a restore an operator ran on this device.</summary>
public sealed class BackupTrayNotice
{
    public string NoticeId { get; set; } = string.Empty;
    public string? Kind { get; set; }
    public string? OperatorRestoreId { get; set; }
    public string? State { get; set; }
    public string? Mode { get; set; }
    public string? Operator { get; set; }
    public string? Reason { get; set; }
    public long RequestedMs { get; set; }
    public long UpdatedMs { get; set; }
    public long? ReadMs { get; set; }
    public List<BackupTrayRestore?>? Restores { get; set; }
}

/// <summary>The limits of the device's policy the tray offers its controls by.</summary>
public sealed class BackupTrayPolicy
{
    public List<string>? RestoreModes { get; set; }
    public int AllowUserPauseMaxMin { get; set; }
    public bool AllowUserExclusions { get; set; }
    public int? DeletedKeepDays { get; set; }
    public bool AllowUserBackupNow { get; set; }
}

public sealed class BackupTrayCloud
{
    public string? State { get; set; }
    public long? LastReplicatedMs { get; set; }
    public long BacklogBytes { get; set; }
}

/// <summary>States and counts for support (BK_DIAG); no names or paths.</summary>
public sealed class BackupTrayDiag
{
    public string? Activation { get; set; }
    public string? Enrollment { get; set; }
    public string? Engine { get; set; }
    public bool Running { get; set; }
    public long OutboxReports { get; set; }
    public BackupTrayLicense? License { get; set; }
    public bool IndexReady { get; set; }
    public Dictionary<string, long>? Roots { get; set; }
    public Dictionary<string, long>? Entries { get; set; }
    public Dictionary<string, long>? EntryErrors { get; set; }
    public Dictionary<string, long>? Tombstones { get; set; }
    public Dictionary<string, long>? Restores { get; set; }
    public Dictionary<string, long>? RestoreErrors { get; set; }
    public Dictionary<string, long>? Runs { get; set; }
}

/// <summary>The licence in force as the diagnostics show it (<see cref="From"/> lives beside it, in BackupTrayLicense.From.cs).</summary>
public sealed partial class BackupTrayLicense
{
    public bool Licensed { get; set; }
    public List<string>? Features { get; set; }
    public long? ExpiresMs { get; set; }
    public string? Source { get; set; }
}
