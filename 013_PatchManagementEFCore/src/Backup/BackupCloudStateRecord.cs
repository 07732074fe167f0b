using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Patch.Management.EFCore.Backup;

/// <summary>
/// The cloud WORM tier's bind row and cached view. Its
/// existence is the "armed" fact: one row after binding, removed on
/// disarm. The policy, state and plan-report columns are a CACHE of last-known
/// service truth, never authority.
/// </summary>
[Table("backup_cloud_state")]
public sealed class BackupCloudStateRecord
{
    /// <summary>
    /// Key of the single bind row. Deleting the row is what disarms.
    /// </summary>
    public const short SingletonId = 1;

    [Column("id")] public short id { get; set; }

    // ---- bind / arm ----
    /// <summary>The cloud store this server is bound to (null until the two-step bind).</summary>
    [Column("bound_store_id")] public Guid? bound_store_id { get; set; }
    /// <summary>The key id the binding was accepted under.</summary>
    [Column("bound_key_id")] public string? bound_key_id { get; set; }
    /// <summary>
    /// Null together with bound_store_id until the bind completes.
    /// </summary>
    [Column("bound_at")] public DateTime? bound_at { get; set; }

    // ---- policy cache — last applied, served locally on an outage ----
    [Column("policy_json")] public string? policy_json { get; set; }
    [Column("policy_etag")] public string? policy_etag { get; set; }
    [Column("policy_at")] public DateTime? policy_at { get; set; }

    // ---- display cache: last /state read merged with local metrics ----
    [Column("state")] public string? state { get; set; }
    [Column("state_reason")] public string? state_reason { get; set; }
    [Column("state_at")] public DateTime? state_at { get; set; }

    /// <summary>When the last replication pass committed; feeds the dashboard's
    /// "N minutes ago". Local — status has no timestamp field, and N per-daily
    /// plans is not display-grade.</summary>
    [Column("last_replicated_at")] public DateTime? last_replicated_at { get; set; }

    // ---- local transfer budget: DST-proof day/month counters ----
    [Column("budget_day")] public string? budget_day { get; set; } // yyyy-MM-dd
    /// <summary>
    /// long counters: an int would overflow past 2,147,483,647 bytes, which is under 2 GiB of
    /// transfer.
    /// </summary>
    [Column("budget_day_bytes")] public long budget_day_bytes { get; set; }
    [Column("budget_month")] public string? budget_month { get; set; } // yyyy-MM
    /// <summary>
    /// Bytes counted belong to the period named in budget_month. A different current month string
    /// means they are from an earlier month.
    /// </summary>
    [Column("budget_month_bytes")] public long budget_month_bytes { get; set; }

    // ---- disaster-recovery escrow cache: last stored wrap state, so a
    // wipe's "unprotected" warning never waits on the service being up ----
    [Column("escrow_key_id")] public string? escrow_key_id { get; set; }
    [Column("escrow_code_fp")] public string? escrow_code_fp { get; set; }
    [Column("escrow_at")] public DateTime? escrow_at { get; set; }

    // ---- v2 state cache: last verified roster digest and the
    // last status fetch, ≤ 1 per day, never a second channel ----
    [Column("roster_sha256")] public string? roster_sha256 { get; set; }
    [Column("roster_at")] public DateTime? roster_at { get; set; }
    [Column("status_at")] public DateTime? status_at { get; set; }

    // ---- WOB-channel cache ----
    /// <summary>Last scan listing fetch; the catalog sync re-syncs at most once a day.</summary>
    [Column("catalog_sync_at")] public DateTime? catalog_sync_at { get; set; }
    /// <summary>Highest /state audit.last_seq this store has published:
    /// the service itself computes the fresh gap since this value, so the cache
    /// only decides whether the TOC union is needed at all.</summary>
    [Column("audit_sent_seq")] public long audit_sent_seq { get; set; } = -1;
    [Column("audit_sent_at")] public DateTime? audit_sent_at { get; set; }
    /// <summary>The marker finds currently resting on the cloud target.</summary>
    [Column("recovery_id")] public Guid? recovery_id { get; set; }
    /// <summary>
    /// recovery_store_id and recovery_expires_at describe the marker in recovery_id. All three are
    /// null when no marker is recorded.
    /// </summary>
    [Column("recovery_store_id")] public Guid? recovery_store_id { get; set; }
    [Column("recovery_expires_at")] public DateTime? recovery_expires_at { get; set; }
    /// <summary>Last reconcile of recovery_id against the store — the marker is a
    /// federation fact, never local truth.</summary>
    [Column("recovery_checked_at")] public DateTime? recovery_checked_at { get; set; }

    // ---- operator rehydrate job ----
    [Column("rehydrate_recovery_id")] public Guid? rehydrate_recovery_id { get; set; }
    /// <summary>
    /// Persisted job progress. The rehydrate fields are null when no operator job has run.
    /// </summary>
    [Column("rehydrate_cursor")] public string? rehydrate_cursor { get; set; }
    [Column("rehydrate_state")] public string? rehydrate_state { get; set; }
    [Column("rehydrate_error")] public string? rehydrate_error { get; set; }
    [Column("rehydrate_at")] public DateTime? rehydrate_at { get; set; }

    [Column("updated_at")] public DateTime? updated_at { get; set; }
}
