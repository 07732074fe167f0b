/*
 * EF Core mappings for the change-batch, hold, hold-item, run-report and device-usage tables;
 * attributes name every table and column, so the snake_case properties match the schema exactly. A
 * batch row can point at a hold through hold_id, and hold items carry the same hold_id, which ties
 * a batch's findings to one hold. The classes hold data only, and holds store their kind and state
 * as strings taken from the constants below.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Patch.Management.EFCore.Backup;

/// <summary>Idempotency + submitted-generation record.</summary>
[Table("backup_change_batch")]
public sealed class BackupChangeBatchRecord
{
    [Column("device_id")] public Guid device_id { get; set; }
    [Column("batch_id")] public Guid batch_id { get; set; }
    [Column("root_id")] public Guid root_id { get; set; }
    [Column("acked")] public int acked { get; set; }
    [Column("applied")] public int applied { get; set; }
    [Column("generation")] public long generation { get; set; }
    /// <summary>
    /// The hold a batch opened (safeguard batch rule), so its findings
    /// can attach on the retried call — null for batches that raised nothing.
    /// </summary>
    [Column("hold_id")] public Guid? hold_id { get; set; }
    /// <summary>
    /// No initializer, so an unset value stays DateTime.MinValue rather than the current time.
    /// </summary>
    [Column("created_at")] public DateTime created_at { get; set; }
}

/// <summary>
/// The defaults make a newly constructed hold an open mass_delete hold until the writer sets
/// otherwise.
/// </summary>
[Table("backup_hold")]
public sealed class BackupHoldRecord
{
    /// <summary>
    /// Kind and state are stored as text, so these constants are the exact strings in the rows;
    /// changing one leaves older rows unmatched.
    /// </summary>
    public const string KindMassDelete = "mass_delete";
    public const string KindRootMissing = "root_missing";

    public const string StateOpen = "open";
    public const string StateReleased = "released";
    public const string StateRejected = "rejected";

    [Column("hold_id")] public Guid hold_id { get; set; }
    [Column("device_id")] public Guid device_id { get; set; }
    [Column("root_id")] public Guid root_id { get; set; }
    [Column("kind")] public string kind { get; set; } = KindMassDelete;
    [Column("state")] public string state { get; set; } = StateOpen;
    [Column("created_at")] public DateTime created_at { get; set; }
    [Column("live_count")] public int live_count { get; set; }
    [Column("decided_at")] public DateTime? decided_at { get; set; }
}

[Table("backup_hold_item")]
public sealed class BackupHoldItemRecord
{
    [Column("hold_id")] public Guid hold_id { get; set; }
    [Column("file_id")] public long file_id { get; set; }
    /// <summary>
    /// Milliseconds held as a long, unlike held_at, which is a DateTime.
    /// </summary>
    [Column("absent_since_ms")] public long absent_since_ms { get; set; }
    [Column("held_at")] public DateTime held_at { get; set; }
}

/// <summary>Run report used for fleet alarms.</summary>
[Table("backup_report")]
public sealed class BackupReportRecord
{
    /// <summary>
    /// Run times are long millisecond values: started_ms 1000 and ended_ms 61000 mean a run of
    /// 60000 ms, one minute.
    /// </summary>
    [Column("device_id")] public Guid device_id { get; set; }
    [Column("run_id")] public Guid run_id { get; set; }
    [Column("started_ms")] public long started_ms { get; set; }
    [Column("ended_ms")] public long ended_ms { get; set; }
    /// <summary>
    /// Defaults to "ok", so a report built without setting an outcome reads as ok.
    /// </summary>
    [Column("outcome")] public string outcome { get; set; } = "ok";
    [Column("files_scanned")] public long files_scanned { get; set; }
    [Column("files_uploaded")] public long files_uploaded { get; set; }
    [Column("bytes_sent")] public long bytes_sent { get; set; }
    [Column("locked")] public long locked { get; set; }
    [Column("unreadable")] public long unreadable { get; set; }
    [Column("hard_linked")] public long hard_linked { get; set; }
    [Column("errors")] public long errors { get; set; }
    [Column("received_at")] public DateTime received_at { get; set; }
}

/// <summary>Per-device dedup-pool usage, recomputed after completions.</summary>
[Table("backup_device_usage")]
public sealed class BackupDeviceUsageRecord
{
    /// <summary>
    /// Every counter is a long, so large byte totals don't overflow.
    /// </summary>
    [Column("device_id")] public Guid device_id { get; set; }
    [Column("files")] public long files { get; set; }
    [Column("deleted_files")] public long deleted_files { get; set; }
    [Column("revisions")] public long revisions { get; set; }
    [Column("chunks")] public long chunks { get; set; }
    [Column("bytes_plain")] public long bytes_plain { get; set; }
    [Column("bytes_stored")] public long bytes_stored { get; set; }
    [Column("computed_at")] public DateTime computed_at { get; set; }
}
