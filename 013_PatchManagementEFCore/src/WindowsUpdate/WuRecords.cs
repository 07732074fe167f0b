using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Patch.Management.EFCore.WindowsUpdate;

/// <summary>
/// One download of update content, tracked from desired to verified. The state, attempt counters
/// and retry gate live on the row itself.
/// </summary>
[Table("WuContent")]
public class WuContent
{
    public string sha256 { get; set; }
    public string file_name { get; set; }
    public string url { get; set; }
    public string? mirror_url { get; set; }      // a mirror a CU declared; its trust is the update's sha256 check
    public string? source { get; set; }           // "reader" | "mirror" | "server" — who fetched the bytes (AD-37)
    public string mirror_state { get; set; }      // "none" | "working" | "never-tried" | "failing" [| "blacklisted"]
    public long size_bytes { get; set; }
    public short priority_class { get; set; }     // Bulk=0 Normal=1 Interactive=2 Expedite=3
    public int priority { get; set; }             // the mechanism's number, verbatim: BITS-class 0-3
    public string? line { get; set; }             // the OS line (ProductV2 — "Windows-11-26100") this content fetch serves
    public string role { get; set; }              // "immediate" | "prestage" | "continuous" — the 'priority' queue
    public int file_order { get; set; }           // part order inside an update; the declared xml is the ladder
    public int? checkpoint_build { get; set; }    // evaluation checkpoint
    public int? checkpoint_ubr { get; set; }
    public DateTimeOffset? deadline_at { get; set; }  // from the deadline's eligibility base
    public bool expedite { get; set; }             // OS-headroom exception
    public long? expedite_budget_mb { get; set; }  // exception cap; collision → none
    public string state { get; set; }            // desired / downloading / verified / lost / obsolete
    public long bytes_done { get; set; }
    public string? validator { get; set; }       // BITS validation token (ETag-shaped)
    public string validator_kind { get; set; }   // 'exact' or 'bits_proxy' (76.10)
    public bool no_resume { get; set; }
    public int attempts { get; set; }            // every start counts
    public int full_restarts { get; set; }       // sha mismatch at seal — capped
    public int transient_failures { get; set; }  // timeouts / 5xx — only these back off; each run attempts fresh
    public DateTimeOffset? next_attempt_at { get; set; }  // gate after a transient failure — not a kind change
    public string? last_error { get; set; }
    public string release_ids { get; set; }       // array of release ids
    public bool interim { get; set; }            // no longer in any desired set, but keeps its service deadline for a still-llegible run (AD-26)
    public bool requalify { get; set; }           // server status claims a process this card does not hold — a reconcile input, not a host transition
    
    /// <summary>
    /// SOT epoch — when this row was created (AD-26: each application's latency baseline is its own). [DB-owned]
    /// </summary>
    public DateTimeOffset created_at { get; set; }
    /// <summary>
    /// SOT epoch — when its file reached desired/verified. [DB-owned]
    /// </summary>
    public DateTimeOffset? completed_at { get; set; }
    /// <summary>
    /// SOT epoch — last matching inventory need (AD-26): interim grace arms here; expires by the files-table TTL rule. [DB-owned]
    /// </summary>
    public DateTimeOffset? last_needed_at { get; set; }
    public DateTimeOffset updated_at { get; set; }
}

[Table("WuTransferCounter")]
public class WuTransferCounter
{
    /// <summary>
    /// Surrogate key. The replay-proof identity for upserts is report_uid, not this id.
    /// </summary>
    public long id { get; set; }
    public DateOnly day { get; set; }
    public string sha256 { get; set; }
    public string direction { get; set; }      // "wan" | "lan" (AD-23 counts both)
    public string bearer { get; set; }           // "bits" | "ws" | "tcp-server" | "tcp-peer" | "local-hit" | "unknown"
    public long bytes { get; set; }
    public Guid? report_uid { get; set; }        // card-assigned identity, echoed back — replay-proof upsert
    public bool synced { get; set; }
    public bool dead_letter { get; set; }
    public string? reject_reason { get; set; }

    /// <summary>
    /// Card clock — when the row was first recorded. [INPUT]
    /// </summary>
    public DateTimeOffset created_at { get; set; }
    /// <summary>
    /// Card clock — when the row sealed for export. [INPUT]
    /// </summary>
    public DateTimeOffset? sealed_at { get; set; }
    /// <summary>
    /// Collector receive — when the central store first committed this row's identity (76.5). [OUTPUT]
    /// </summary>
    public DateTimeOffset? synced_at { get; set; }
}

[Table("WuDownloadStat")]
public class WuDownloadStat
{
    public DateOnly day { get; set; }
    public long wan_bytes { get; set; }
    public long active_ms { get; set; }
}

/// <summary>
/// Read-only projection filled by GetLineFactsAsync from the inventory json. Each column alias in
/// that query must match a property name here. Every field is nullable because the query yields
/// NULL when a key is missing or has the wrong JSON type.
/// </summary>
[Table("WuHostLineFacts")]
public class WuHostLineFacts
{
    public string? hostname { get; set; }
    /// <summary>
    /// Only values of 1 to 9 digits reach this property, so the int cast cannot overflow.
    /// </summary>
    public int? current_build { get; set; }
    public int? ubr { get; set; }
    public string? installation_type { get; set; }
    public string? arch { get; set; }
    public string? edition_id { get; set; }
    public string? wu_role { get; set; }
    public bool? esu_licensed { get; set; }
    /// <summary>
    /// Only 1, 2 or 3 survive the query; any other year reads as null.
    /// </summary>
    public int? esu_year { get; set; }

    public DateTimeOffset observed_at { get; set; }
}

[Table("WuHostAssignment")]
public class WuHostAssignment
{
    public string? hostname { get; set; }
    public long release_id { get; set; }
    public DateTimeOffset first_assigned_at { get; set; }
    public DateTimeOffset? deadline_basis_at { get; set; }
    public DateTimeOffset? effective_deadline_at { get; set; }
    public DateTimeOffset updated_at { get; set; }
}

/// <summary>
/// Column names are written out in raw SQL in WuHostInventoryRepository. Renaming a property here
/// without changing that SQL breaks the upsert and the sync marking.
/// </summary>
[Table("WuHostInventory")]
public class WuHostInventoryRecord
{
    public string? hostname { get; set; }
    /// <summary>
    /// Inserted with a ::jsonb cast, so text that is not valid JSON makes the upsert fail.
    /// </summary>
    public string? json { get; set; } // jsonb
    /// <summary>
    /// Compare-and-set key for sync marking. When a host sends a new hash, its synced flag is
    /// cleared.
    /// </summary>
    public string? hash { get; set; }
    /// <summary>
    /// Upserts with an older value than the stored one are ignored. Purge and paging filter on this
    /// value too.
    /// </summary>
    public DateTimeOffset observed_at { get; set; }
    public string? capabilities { get; set; }
    public short? protocol { get; set; }
    public string? version { get; set; }
    public DateTimeOffset updated_at { get; set; }
    /// <summary>
    /// Stays true only while the hash is unchanged since it was marked.
    /// </summary>
    public bool synced { get; set; }
}

[Table("WuEvent")]
public class WuEventRecord
{
    public Guid event_uid { get; set; }
    public long seq { get; set; }
    public string? hostname { get; set; }
    public long release_id { get; set; }
    public string? event_type { get; set; }
    public string? result { get; set; }
    public bool counts_attempt { get; set; }
    public DateTimeOffset logged_at { get; set; }
    public string? json { get; set; }        // jsonb
    public DateTimeOffset received_at { get; set; }
    public bool synced { get; set; }
    public DateTimeOffset? synced_at { get; set; }
    public bool dead_letter { get; set; }
    public string? reject_reason { get; set; }
}
