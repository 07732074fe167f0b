namespace Patch.Management.Core.Backup;

// The restore routes: a file's versions, the deleted files of a root, a revision's manifest and its
// chunks, and the restores an operator asks of the device.

/// <summary>GET a file's revisions, newest first, paged by an opaque cursor (<c>0</c> for the first page).</summary>
public sealed class BackupRevisionsResponse
{
    public List<BackupRevisionItem>? Items { get; set; }
    /// <summary>The cursor of the next page (at most 80 of <c>A-Z a-z 0-9 _ -</c>); null on the last.</summary>
    public string? Next { get; set; }
}

public sealed class BackupRevisionItem
{
    public long RevisionId { get; set; }
    public int Seq { get; set; }
    public long Size { get; set; }
    public long MtimeMs { get; set; }
    public long CommittedMs { get; set; }
    /// <summary><c>local</c> or <c>cloud</c>: where the bytes are read from.</summary>
    public string? Location { get; set; }
}

/// <summary>GET the deleted files of a root, most recently deleted first, paged like the revisions.</summary>
public sealed class BackupDeletedResponse
{
    public List<BackupDeletedItem>? Items { get; set; }
    public string? Next { get; set; }
}

public sealed class BackupDeletedItem
{
    public long FileId { get; set; }
    public string? Path { get; set; }
    public long DeletedMs { get; set; }
    /// <summary>The last revision before the deletion.</summary>
    public long RevisionId { get; set; }
    public long Size { get; set; }
    public long MtimeMs { get; set; }
}

/// <summary>GET a revision's manifest: the file it belongs to and its chunks, which a restore fetches
/// one by one (200 with the bytes, 202 with <see cref="BackupFetchingResponse"/> while a cloud copy is fetched).</summary>
public sealed class BackupRevisionManifestResponse
{
    public long RevisionId { get; set; }
    public long FileId { get; set; }
    public string? RootId { get; set; }
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public long MtimeMs { get; set; }
    public int ChunkBytes { get; set; }
    public string? Sha256 { get; set; }
    public List<BackupChunkInfo>? Chunks { get; set; }
}

public sealed class BackupFetchingResponse
{
    public int RetryAfterS { get; set; }
}

/// <summary>GET operator restores: what an administrator asked the server to restore on this device.</summary>
public sealed class BackupOperatorRestoresResponse
{
    public List<BackupOperatorRestore>? Items { get; set; }
}

public sealed class BackupOperatorRestore
{
    public string? RestoreId { get; set; }
    /// <summary><c>copy</c> or <c>replace</c>.</summary>
    public string? Mode { get; set; }
    public string? Reason { get; set; }
    public string? Operator { get; set; }
    public List<long>? Revisions { get; set; }
    public long RequestedMs { get; set; }
}

/// <summary>POST an operator restore's result (204 when taken): the request's state and each revision's.</summary>
public sealed class BackupOperatorResultRequest
{
    /// <summary><c>done</c>, <c>partial</c>, <c>failed</c> or <c>waiting_owner</c>.</summary>
    public string State { get; set; } = string.Empty;
    public List<BackupOperatorResultItem>? Items { get; set; }
}

public sealed class BackupOperatorResultItem
{
    public long RevisionId { get; set; }
    public string State { get; set; } = string.Empty;
    public string? Error { get; set; }
    public bool ConflictKept { get; set; }
}
