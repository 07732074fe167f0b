using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Patch.Management.EFCore.Backup;

/// <summary>
/// An operator-initiated restore. Delivery rides
/// the finalize ack, so the row lives as long as its device is still
/// negotiating. Two bounds keep leakage off: <see cref="expires_at"/> ends a
/// session the device stopped answering (checked at every read and claim, so
/// staleness never waits on a sweep), and each ended session clears the
/// device's <c>restore_mode</c> flag.
/// </summary>
[Table("backup_operator_restore")]
public sealed class BackupOperatorRestoreRecord
{
    /// <summary>
    /// Ended either by the device finishing or by expires_at passing. Either way the device's
    /// restore_mode flag is cleared.
    /// </summary>
    [Column("restore_id")] public Guid restore_id { get; set; }
    [Column("device_id")] public Guid device_id { get; set; }
    /// <summary>db.RestoreMode: download | materialize | overwrite.</summary>
    [Column("mode")] public string mode { get; set; } = "download";
    /// <summary>Operator-stated reason — required by the service, recorded with
    /// the session for the audit trail.</summary>
    [Column("reason")] public string reason { get; set; } = "";
    [Column("operator_sid")] public string operator_sid { get; set; } = "";
    [Column("operator_name")] public string operator_name { get; set; } = "";
    /// <summary>db.OperatorRestoreState (negotiating still includes periodic
    /// re-delivery under heartbeat-by-poll unreliability).</summary>
    [Column("state")] public string state { get; set; } = "negotiating";
    [Column("created_at")] public DateTime created_at { get; set; }
    /// <summary>When the session rode a finalize ack (null until delivery).
    /// Stamped once; later transport retries re-ride without restamping.</summary>
    [Column("delivered_at")] public DateTime? delivered_at { get; set; }
    [Column("updated_at")] public DateTime updated_at { get; set; }
    /// <summary>
    /// Null while the session is still live.
    /// </summary>
    [Column("ended_at")] public DateTime? ended_at { get; set; }
    /// <summary>created_at + TTL; UTC; best effort.</summary>
    [Column("expires_at")] public DateTime expires_at { get; set; }
}

/// <summary>
/// One row per file in a restore session. Each item moves from pending through its own states
/// independently of the session state.
/// </summary>
[Table("backup_operator_restore_item")]
public sealed class BackupOperatorRestoreItemRecord
{
    [Column("restore_id")] public Guid restore_id { get; set; }
    /// <summary>In overwrite mode: the head revision gap-checked at intent
    /// time (409 otherwise), else the revision resolved at Go.</summary>
    [Column("revision_id")] public long revision_id { get; set; }
    [Column("file_id")] public long file_id { get; set; }
    /// <summary>db.OperatorRestoreItemState: pending | delivered | restored |
    /// restored_conflict_kept | materialized | overwritten | skipped |
    /// cleared | failed.</summary>
    [Column("state")] public string state { get; set; } = "pending";
    [Column("error")] public string? error { get; set; }
    /// <summary>Overwrite five-outcome model: where the resident's local edit
    /// went, never silently gone; meaningful with state=skipped.</summary>
    [Column("conflict_kept")] public bool conflict_kept { get; set; }
    [Column("updated_at")] public DateTime updated_at { get; set; }
}
