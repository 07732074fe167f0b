using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Patch.Management.EFCore.Backup;

/// <summary>
/// One row per upload session. It starts open and ends committed or in one of the terminal states
/// below.
/// </summary>
[Table("backup_upload")]
public sealed class BackupUploadRecord
{
    public const string StateOpen = "open";
    public const string StateCommitted = "committed";
    // Terminal states record what actually happened to a session. The nightly
    // sweep only ever deletes rows already in one of them — never an OPEN row,
    // however old: a live session must finish or say why it did not.
    /// <summary>Client said ABORT: staged on disk, then discarded.</summary>
    public const string StateAborted = "aborted";
    /// <summary>Idle past the TTL without finishing: its staged chunks are swept.</summary>
    public const string StateExpired = "expired";
    public const string StateSuperseded = "superseded";

    [Column("upload_id")] public Guid upload_id { get; set; }
    [Column("device_id")] public Guid device_id { get; set; }
    [Column("root_id")] public Guid root_id { get; set; }
    [Column("path_key")] public string path_key { get; set; } = "";
    [Column("path_enc")] public byte[]? path_enc { get; set; }
    [Column("size")] public long size { get; set; }
    [Column("mtime_ms")] public long mtime_ms { get; set; }
    [Column("ctime_ms")] public long ctime_ms { get; set; }
    [Column("attrs")] public int attrs { get; set; }
    [Column("chunk_bytes")] public int chunk_bytes { get; set; }
    [Column("file_sha256")] public string file_sha256 { get; set; } = "";
    [Column("chunk_count")] public int chunk_count { get; set; }
    /// <summary>
    /// New sessions start open. Per the note above, the sweep never deletes an open row, whatever
    /// its age.
    /// </summary>
    [Column("state")] public string state { get; set; } = StateOpen;
    [Column("created_at")] public DateTime created_at { get; set; }
    [Column("last_activity_at")] public DateTime last_activity_at { get; set; }
    [Column("expires_at")] public DateTime expires_at { get; set; }
    /// <summary>
    /// revision_id, file_id and seq are nullable: null means no revision is linked to this session.
    /// </summary>
    [Column("revision_id")] public long? revision_id { get; set; }
    [Column("file_id")] public long? file_id { get; set; }
    [Column("seq")] public int? seq { get; set; }
}

/// <summary>
/// One row per part, keyed by upload_id and position i.
/// </summary>
[Table("backup_upload_chunk")]
public sealed class BackupUploadChunkRecord
{
    [Column("upload_id")] public Guid upload_id { get; set; }
    [Column("i")] public int i { get; set; }
    [Column("sha256")] public string sha256 { get; set; } = "";
    [Column("len")] public int len { get; set; }
    /// <summary>Staged part location (local store) or the WORM vault locator
    /// wedge (cloud materialize). Null while Needed is true — those
    /// parts travel in the finalize body.</summary>
    [Column("chunk_key")] public string? chunk_key { get; set; }
    /// <summary>
    /// Tells whether the server still has to receive this part. chunk_key stays null while it is
    /// true.
    /// </summary>
    [Column("needed")] public bool needed { get; set; }
    /// <summary>
    /// Null until the part has been received.
    /// </summary>
    [Column("received_at")] public DateTime? received_at { get; set; }
}
