namespace Patch.Management.Core.Backup;

// The backup run's routes: register roots, list what the server holds, send deletions, upload files in
// 4 MiB chunks, and report the run.

/// <summary>POST roots: the device's active roots; the answer gives each its generation.</summary>
public sealed class BackupRootsRequest
{
    public List<BackupRootRegistration>? Roots { get; set; }
}

public sealed class BackupRootRegistration
{
    public string RootId { get; set; } = string.Empty;
    /// <summary><c>known_folder</c> or <c>fixed</c>.</summary>
    public string Kind { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? OwnerName { get; set; }
}

public sealed class BackupRootsResponse
{
    public List<BackupRootGeneration>? Roots { get; set; }
}

public sealed class BackupRootGeneration
{
    public string RootId { get; set; } = string.Empty;
    public long Generation { get; set; }
}

/// <summary>GET files of a root, paged by file id (<c>after</c>): the files the server holds and at which generation.</summary>
public sealed class BackupFilesResponse
{
    public long Generation { get; set; }
    public List<BackupFileItem>? Items { get; set; }
    /// <summary>The <c>after</c> of the next page; null on the last.</summary>
    public long? NextAfter { get; set; }
}

public sealed class BackupFileItem
{
    public long FileId { get; set; }
    public string? Path { get; set; }
    /// <summary>The size and modified time of the file's current revision.</summary>
    public long Size { get; set; }
    public long MtimeMs { get; set; }
    /// <summary>The root generation the file was last stored at; 0 when the page generation applies.</summary>
    public long ServerGeneration { get; set; }
}

/// <summary>POST changes: one batch of files gone from a root. 200 applies it, 202 holds it.</summary>
public sealed class BackupChangesRequest
{
    public string RootId { get; set; } = string.Empty;
    /// <summary>The same id when a batch is sent again, so it is applied once.</summary>
    public string? BatchId { get; set; }
    public string RootState { get; set; } = "present";
    public List<BackupTombstone>? Tombstones { get; set; }
}

public sealed class BackupTombstone
{
    public long? FileId { get; set; }
    public string? Path { get; set; }
    public long AbsentSinceMs { get; set; }
}

public sealed class BackupChangesResponse
{
    public long Generation { get; set; }
}

/// <summary>The 202 answer: the batch waits for an administrator under one hold.</summary>
public sealed class BackupChangesHeldResponse
{
    public bool Held { get; set; }
    public string? HoldId { get; set; }
}

/// <summary>POST uploads: opens an upload of one file; 200 with <see cref="BackupUploadUnchangedResponse"/>
/// when the server already holds this content, 201 with <see cref="BackupUploadOpenedResponse"/> otherwise.</summary>
public sealed class BackupUploadRequest
{
    public string RootId { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public long MtimeMs { get; set; }
    public long CtimeMs { get; set; }
    public int Attrs { get; set; }
    public int ChunkBytes { get; set; }
    public string FileSha256 { get; set; } = string.Empty;
    public List<BackupChunkInfo>? Chunks { get; set; }
    /// <summary>The revision the device last stored of this file, if any.</summary>
    public long? PrevRevisionId { get; set; }
}

/// <summary>One chunk of a file: its index, length and lowercase hex SHA-256.</summary>
public sealed class BackupChunkInfo
{
    public int I { get; set; }
    public int Len { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

public sealed class BackupUploadOpenedResponse
{
    public string? UploadId { get; set; }
    /// <summary>The chunk indexes the server does not hold yet.</summary>
    public List<int>? Needed { get; set; }
    public long ExpiresAtMs { get; set; }
}

public sealed class BackupUploadUnchangedResponse
{
    /// <summary><c>unchanged</c>.</summary>
    public string? State { get; set; }
    public long FileId { get; set; }
    public long RevisionId { get; set; }
}

/// <summary>GET an upload: <c>open</c> with the chunks still needed, <c>committed</c>, or gone.</summary>
public sealed class BackupUploadStatusResponse
{
    public string? State { get; set; }
    public List<int>? Needed { get; set; }
}

/// <summary>POST commit: the whole file's hash and size, checked against the chunks received.</summary>
public sealed class BackupCommitRequest
{
    public string FileSha256 { get; set; } = string.Empty;
    public long Size { get; set; }
}

public sealed class BackupCommitResponse
{
    public long FileId { get; set; }
    public long RevisionId { get; set; }
}

/// <summary>POST reports: finished runs; the answer names the run ids the server has kept.</summary>
public sealed class BackupReportsRequest
{
    public List<BackupRunReport>? Reports { get; set; }
}

public sealed class BackupRunReport
{
    public string RunId { get; set; } = string.Empty;
    /// <summary><c>run</c> or <c>reconcile</c>.</summary>
    public string Kind { get; set; } = string.Empty;
    public long StartedMs { get; set; }
    public long EndedMs { get; set; }
    /// <summary><c>ok</c>, <c>partial</c>, <c>failed</c> or <c>cancelled</c>.</summary>
    public string Outcome { get; set; } = string.Empty;
    public long FilesScanned { get; set; }
    public long FilesUploaded { get; set; }
    public long BytesSent { get; set; }
    public long Locked { get; set; }
    public long Unreadable { get; set; }
    public long HardLinked { get; set; }
    public long Errors { get; set; }
}

public sealed class BackupReportsResponse
{
    public List<string>? Acked { get; set; }
}
