using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Patch.Management.EFCore.Backup;

/// <summary>
/// The v2 enrollment roster: the single source of truth for
/// who this store serves — admitted at enrollment, removed via a signed
/// revocation, never by silence — published and
/// self-verified by the WOB-roster channel on every cycle.
/// </summary>
[Table("backup_roster_entry")]
public sealed class BackupRosterEntryRecord
{
    /// <summary>
    /// One row per admitted device. Removal follows only a signed revocation, never inactivity.
    /// </summary>
    [Column("device_id")] public Guid device_id { get; set; }

    /// <summary>Fixed at enrollment, never silently changed.</summary>
    [Column("machine_fingerprint")] public string machine_fingerprint { get; set; } = "";

    /// <summary>This device's <c>adopt_until</c> agreement grace, recorded
    /// at enrollment from its then-current policy: once this passes
    /// and the device still has no catalog, that is an explicit authority
    /// act — 410, REGISTRY_MISSING eviction, sweep cleanup — never silence.</summary>
    [Column("adopt_until")] public DateTime adopt_until { get; set; }

    /// <summary>
    /// Null until the device adopts.
    /// </summary>
    [Column("adopted_at")] public DateTime? adopted_at { get; set; }
}

/// <summary>
/// One row per machine's most recent managed-retention execution on a store:
/// one row per run regardless of outcome, overwritten
/// on each run — so the fleet view needs no device authentication, and the
/// same storage holds for a previewing UI or a governed apply alike.
/// </summary>
[Table("backup_device_retention")]
public sealed class BackupDeviceRetentionRecord
{
    /// <summary>
    /// Keyed by device alone, so each run overwrites the previous one. Older runs are not kept.
    /// </summary>
    [Column("device_id")] public Guid device_id { get; set; }
    [Column("ran_at")] public DateTime ran_at { get; set; }
    /// <summary>The canonical <c>RetentionRunReport.DryRun</c> bit, used raw.</summary>
    [Column("dry_run")] public bool dry_run { get; set; }
    /// <summary>Count-only digest of the report — never its examples.</summary>
    [Column("revisions")] public int revisions { get; set; }
    [Column("files")] public int files { get; set; }
    /// <summary>
    /// Deferred items are counted apart and are not part of evicted.
    /// </summary>
    [Column("deferred")] public int deferred { get; set; }
    /// <summary><see cref="revisions"/> + <see cref="files"/> — what it applied,
    /// reachable or not.</summary>
    [Column("evicted")] public int evicted { get; set; }
    [Column("held")] public bool held { get; set; }
    [Column("capped")] public bool capped { get; set; }
}
