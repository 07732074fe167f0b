namespace Patch.Management.Client.Backup.Index;

/// <summary>
/// One restore of one revision, queued from the tray or from an operator request, and its progress.
/// state is <c>queued</c>, <c>downloading</c>, <c>fetching</c>, <c>writing</c>, <c>waiting_owner</c>,
/// <c>done</c> or <c>failed</c>.
/// </summary>
public sealed class BackupRestoreRow
{
    public string restore_id { get; set; } = default!;

    public long revision_id { get; set; }

    public long? file_id { get; set; }

    public string? root_id { get; set; }

    public long? entry_id { get; set; }

    public string mode { get; set; } = default!;

    public string? requested_by_sid { get; set; }

    public bool requested_admin { get; set; }

    public int session_id { get; set; }

    public string state { get; set; } = default!;

    public string? error_code { get; set; }

    public long bytes_done { get; set; }

    public long bytes_total { get; set; }

    public string? operator_restore_id { get; set; }

    public string? final_name { get; set; }

    public string? target_path { get; set; }

    public string? conflict_name { get; set; }

    public long created_ms { get; set; }

    public long updated_ms { get; set; }
}

/// <summary>One finished backup run with the counts its report carries.</summary>
public sealed class BackupRunRow
{
    public string run_id { get; set; } = default!;

    public string kind { get; set; } = default!;

    public long started_ms { get; set; }

    public long ended_ms { get; set; }

    public string outcome { get; set; } = default!;

    public long files_scanned { get; set; }

    public long files_uploaded { get; set; }

    public long bytes_sent { get; set; }

    public long locked { get; set; }

    public long unreadable { get; set; }

    public long hard_linked { get; set; }

    public long errors { get; set; }
}

/// <summary>A restore an operator asked the server for, as this device accepted it, and what was reported of it.</summary>
public sealed class BackupOperatorRow
{
    public string restore_id { get; set; } = default!;

    public string mode { get; set; } = default!;

    public string reason { get; set; } = default!;

    public string operator_name { get; set; } = default!;

    public long requested_ms { get; set; }

    public string state { get; set; } = default!;

    public string? reported_state { get; set; }

    public long created_ms { get; set; }

    public long updated_ms { get; set; }
}

/// <summary>The tray notice of one operator restore for one owner (null: the machine-wide notice).</summary>
public sealed class BackupNoticeRow
{
    public string notice_id { get; set; } = default!;

    public string operator_restore_id { get; set; } = default!;

    public string? owner_sid { get; set; }

    public string state { get; set; } = default!;

    public long created_ms { get; set; }

    public long updated_ms { get; set; }

    public long? read_ms { get; set; }
}
