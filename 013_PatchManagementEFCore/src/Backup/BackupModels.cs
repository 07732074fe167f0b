using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Patch.Management.EFCore.Backup;

/// <summary>Singleton row (id = 1): stable identity of the backup store.</summary>
[Table("backup_store")]
public sealed class BackupStoreRecord
{
    /// <summary>
    /// Key of the only row this table is meant to hold. Readers and writers address the store
    /// identity by this value.
    /// </summary>
    public const short SingletonId = 1;
    [Column("id")] public short id { get; set; }
    [Column("store_id")] public Guid store_id { get; set; }
    [Column("created_at")] public DateTime created_at { get; set; }
    [Column("key_id")] public string key_id { get; set; } = "";
    /// <summary>JSON-encoded <c>RetentionConfig</c>; null until first configured.</summary>
    [Column("retention_json")] public string? retention_json { get; set; }

    /// <summary>JSON-encoded pending retention change (staged, takes effect after
    /// <see cref="retention_pending_at"/> + 24h: lowering the window or its unit takes a
    /// day; raising only drops that pause). Null when nothing is staged. Adopting it is
    /// a maintenance-only write, like applying a plan's target state — no day alarm.</summary>
    [Column("retention_pending_json")] public string? retention_pending_json { get; set; }

    /// <summary>When the pending change was staged; the 24h clock runs from here.</summary>
    [Column("retention_pending_at")] public DateTime? retention_pending_at { get; set; }

    /// <summary>When retention last stood the store up to date (null = off, or the
    /// grace clock has not been set).</summary>
    [Column("retention_last_run_at")] public DateTime? retention_last_run_at { get; set; }

    /// <summary>One-line reason retention last stopped short.</summary>
    [Column("retention_last_result")] public string? retention_last_result { get; set; }

    /// <summary>Last deferred-garbage sweep and the reclamation it produced.</summary>
    [Column("gc_last_run_at")] public DateTime? gc_last_run_at { get; set; }
    /// <summary>Rows the last deferred-garbage sweep reclaimed.</summary>
    [Column("gc_last_deleted")] public int? gc_last_deleted { get; set; }

    /// <summary>Last roster sweep: 410 evictions and revoked-enrollment removal.</summary>
    [Column("sweep_last_run_at")] public DateTime? sweep_last_run_at { get; set; }
    /// <summary>
    /// Nullable: a freshly created store row has no update time yet.
    /// </summary>
    [Column("updated_at")] public DateTime? updated_at { get; set; }
}

/// <summary>
/// One row per enrolled device. Status strings are stored as raw text, so renaming a constant stops
/// it matching existing rows. approved_at and revoked_at stay null until the device reaches that
/// status.
/// </summary>
[Table("backup_device")]
public sealed class BackupDeviceRecord
{
    public const string StatusPending = "pending";
    public const string StatusActive = "active";
    public const string StatusRevoked = "revoked";

    [Column("device_id")] public Guid device_id { get; set; }
    /// <summary>
    /// New enrollments start pending and are not active until approved.
    /// </summary>
    [Column("status")] public string status { get; set; } = StatusPending;
    /// <summary>
    /// Defaults to an empty array rather than null, matching the non-nullable property type.
    /// </summary>
    [Column("kx_pub")] public byte[] kx_pub { get; set; } = Array.Empty<byte>();
    [Column("key_thumbprint")] public string key_thumbprint { get; set; } = "";
    [Column("machine_fingerprint")] public string machine_fingerprint { get; set; } = "";
    [Column("machine_uid")] public Guid machine_uid { get; set; }
    /// <summary>Display only — enrollment fields are unauthenticated.</summary>
    [Column("hostname")] public string? hostname { get; set; }
    [Column("agent_version")] public string agent_version { get; set; } = "";
    [Column("enrolled_at")] public DateTime enrolled_at { get; set; }
    [Column("approved_at")] public DateTime? approved_at { get; set; }
    [Column("revoked_at")] public DateTime? revoked_at { get; set; }
    [Column("last_seen_at")] public DateTime? last_seen_at { get; set; }
}

/// <summary>
/// Identified by device_id and root_id together. A root_id alone is not assumed unique across
/// devices.
/// </summary>
[Table("backup_root")]
public sealed class BackupRootRecord
{
    public const string KindFixed = "fixed";
    public const string KindKnownFolder = "known_folder";

    [Column("device_id")] public Guid device_id { get; set; }
    [Column("root_id")] public Guid root_id { get; set; }
    [Column("kind")] public string kind { get; set; } = KindFixed;
    /// <summary>
    /// Starts at 0. Change batches record a generation of their own for the same root.
    /// </summary>
    [Column("generation")] public long generation { get; set; } = 0;
    [Column("display_name_enc")] public byte[]? display_name_enc { get; set; }
    [Column("owner_name_enc")] public byte[]? owner_name_enc { get; set; }
    [Column("created_at")] public DateTime created_at { get; set; }
    [Column("updated_at")] public DateTime updated_at { get; set; }
}

/// <summary>Aggregate "file" row: one per (device,root,path) ever seen.</summary>
[Table("backup_file")]
public sealed class BackupFileRecord
{
    [Column("file_id")] public long file_id { get; set; }
    [Column("file_uid")] public Guid file_uid { get; set; }
    [Column("device_id")] public Guid device_id { get; set; }
    [Column("root_id")] public Guid root_id { get; set; }
    [Column("path_key")] public string path_key { get; set; } = "";
    [Column("path_enc")] public byte[]? path_enc { get; set; }
    /// <summary>
    /// -1 means no revision sequence has been recorded for this file yet.
    /// </summary>
    [Column("last_seq")] public int last_seq { get; set; } = -1;
    /// <summary>
    /// Nullable: a file row can exist with no current revision.
    /// </summary>
    [Column("current_revision_id")] public long? current_revision_id { get; set; }
    /// <summary>
    /// Local deletion and cloud-side deletion are stamped separately. One being set says nothing
    /// about the other.
    /// </summary>
    [Column("deleted_at")] public DateTime? deleted_at { get; set; }
    [Column("cloud_deleted_at")] public DateTime? cloud_deleted_at { get; set; }
    [Column("created_at")] public DateTime created_at { get; set; }
    [Column("updated_at")] public DateTime updated_at { get; set; }
}

/// <summary>
/// location and cloud_state are independent axes. One says where the bytes are read from, the other
/// what happened to the cloud copy.
/// </summary>
[Table("backup_revision")]
public sealed class BackupRevisionRecord
{
    public const string LocationLocal = "local";
    public const string LocationCloud = "cloud";

    public const string CloudCommitted = "committed";
    public const string CloudPurged = "purged";
    public const string CloudFailed = "failed";

    [Column("revision_id")] public long revision_id { get; set; }
    [Column("revision_uid")] public Guid revision_uid { get; set; }
    [Column("file_id")] public long file_id { get; set; }
    [Column("device_id")] public Guid device_id { get; set; }
    [Column("seq")] public int seq { get; set; }
    [Column("size")] public long size { get; set; }
    [Column("mtime_ms")] public long mtime_ms { get; set; }
    [Column("ctime_ms")] public long ctime_ms { get; set; }
    [Column("attrs")] public int attrs { get; set; }
    [Column("chunk_bytes")] public int chunk_bytes { get; set; }
    [Column("file_sha256")] public string file_sha256 { get; set; } = "";
    [Column("chunk_count")] public int chunk_count { get; set; }
    /// <summary>
    /// The upload session that committed this revision.
    /// </summary>
    [Column("upload_id")] public Guid upload_id { get; set; }
    [Column("committed_at")] public DateTime committed_at { get; set; }

    /// <summary>Where the revision's bytes live: the local chunk store, or (past
    /// the retention window) only in the WORM vault.</summary>
    [Column("location")] public string location { get; set; } = LocationLocal;
    /// <summary>Cloud copy state: null (no cloud copy yet), <c>committed</c>,
    /// <c>purged</c> or <c>failed</c>.</summary>
    [Column("cloud_state")] public string? cloud_state { get; set; }
    /// <summary>When <see cref="cloud_state"/> was last set.</summary>
    [Column("cloud_at")] public DateTime? cloud_at { get; set; }
    /// <summary>COW/WORM idempotency key (<c>grBM</c>+toc_sha): presence means
    /// every part is durably stored upstream; null means re-PUT on next pass.</summary>
    [Column("cloud_manifest")] public byte[]? cloud_manifest { get; set; }
}

/// <summary>A file version's full ordered chunk list; powers restore + rechunk planning.</summary>
[Table("backup_revision_chunk")]
public sealed class BackupRevisionChunkRecord
{
    /// <summary>
    /// i is the chunk's position within the revision. Restore must concatenate chunks in ascending
    /// i to rebuild the file.
    /// </summary>
    [Column("revision_id")] public long revision_id { get; set; }
    [Column("i")] public int i { get; set; }
    /// <summary>
    /// Refers to a chunk in backup_chunk, whose registry is scoped per device.
    /// </summary>
    [Column("chunk_key")] public string chunk_key { get; set; } = "";
    [Column("sha256")] public string sha256 { get; set; } = "";
    [Column("len")] public int len { get; set; }
}

/// <summary>
/// Device-scoped chunk registry.
/// </summary>
[Table("backup_chunk")]
public sealed class BackupChunkRecord
{
    /// <summary>
    /// orphaned_at accompanies StateOrphan and stays null while a chunk is live.
    /// </summary>
    public const string StateLive = "live";
    public const string StateOrphan = "orphan";

    [Column("chunk_key")] public string chunk_key { get; set; } = "";
    [Column("device_id")] public Guid device_id { get; set; }
    /// <summary>
    /// int sizes limit a single chunk to 2,147,483,647 bytes.
    /// </summary>
    [Column("size_plain")] public int size_plain { get; set; }
    [Column("size_stored")] public int size_stored { get; set; }
    [Column("stored_sha256")] public string stored_sha256 { get; set; } = "";
    /// <summary>
    /// SHA-256 of the encrypted parts as stored in the WORM vault (length ==
    /// size_stored): the v3 manifest's per-part hash.
    /// Defaulting to stored_sha256 is exact while the client compression stub
    /// stores parts byte-identical; nulls (rows created before the column
    /// existed) stay pending and hash on demand before the first upload.
    /// </summary>
    [Column("cloud_sha256")] public string? cloud_sha256 { get; set; }
    [Column("state")] public string state { get; set; } = StateLive;
    [Column("orphaned_at")] public DateTime? orphaned_at { get; set; }
    [Column("created_at")] public DateTime created_at { get; set; }
}
