using System.Security.Cryptography;
using System.Text;
using Patch.Management.Core.Backup;

namespace Patch.Management.Client.Backup.Engine;

/// <summary>A file's size, times (FILETIME ticks, UTC), attributes and its id on the volume.</summary>
public sealed record BackupFileMeta(long Size, long MtimeTicks, long CtimeTicks, int Attrs, string? FileRef)
{
    /// <summary>True when <paramref name="other"/> describes the same content: same size and write time, and the same file where both know it.</summary>
    public bool SameContentMeta(BackupFileMeta? other)
        => other is not null && Size == other.Size && MtimeTicks == other.MtimeTicks
           && (FileRef is null || other.FileRef is null || FileRef == other.FileRef);
}

/// <summary>What opening a file for backup found.</summary>
public enum BackupOpenResult
{
    Ok,
    NotFound,
    /// <summary>Another program holds the file without sharing it.</summary>
    Locked,
    /// <summary>The file has more than one name; it is not read through either.</summary>
    HardLinked,
    /// <summary>A symbolic link, junction or other reparse point, or a path that leads out of its root.</summary>
    Link,
    Unreadable,
}

/// <summary>One file opened for backup.</summary>
public interface IBackupReadHandle : IDisposable
{
    Stream Content { get; }

    /// <summary>The file's meta as it is now.</summary>
    BackupFileMeta Refresh();
}

/// <summary>Opens the files of a root for reading while other programs go on using them.</summary>
public sealed class BackupFileReader(IBackupFileSystem fs)
{
    private readonly IBackupFileSystem _fs = fs ?? throw new ArgumentNullException(nameof(fs));

    public BackupOpenResult TryOpen(string rootFinalPath, string path, out IBackupReadHandle? handle)
    {
        handle = null;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return Directory.Exists(path) ? BackupOpenResult.Unreadable : BackupOpenResult.NotFound;
            if (info.LinkTarget is not null || (info.Attributes & FileAttributes.ReparsePoint) != 0
                || !Path.GetFullPath(path).StartsWith(rootFinalPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                return BackupOpenResult.Link;
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
            _fs.Stat(stream, out var links);
            if (links > 1)
            {
                stream.Dispose();
                return BackupOpenResult.HardLinked;
            }
            handle = new Handle(stream, _fs);
            return BackupOpenResult.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return ClassifyReadError(e);
        }
    }

    /// <summary>A sharing or lock violation is a locked file; a vanished one is not found; the rest is unreadable.</summary>
    public static BackupOpenResult ClassifyReadError(Exception e) => e switch
    {
        FileNotFoundException or DirectoryNotFoundException => BackupOpenResult.NotFound,
        IOException io when (io.HResult & 0xffff) is 32 or 33 => BackupOpenResult.Locked,
        _ => BackupOpenResult.Unreadable,
    };

    private sealed class Handle(FileStream stream, IBackupFileSystem fs) : IBackupReadHandle
    {
        public Stream Content => stream;

        public BackupFileMeta Refresh() => fs.Stat(stream, out _);

        public void Dispose() => stream.Dispose();
    }
}

/// <summary>A file cut into its chunks: what an upload announces, and the hash a resumed upload must match.</summary>
public sealed class BackupFilePlan
{
    public long Size { get; init; }
    public BackupFileMeta Meta { get; init; } = default!;
    public string FileSha256 { get; init; } = string.Empty;
    /// <summary>The hash of the plan itself (size and chunk hashes).</summary>
    public string PlanSha256 { get; init; } = string.Empty;
    public List<BackupChunkInfo> Chunks { get; init; } = [];
}

/// <summary>Cuts files into the protocol's 4 MiB chunks and reads them back.</summary>
public static class BackupChunkPlanner
{
    public const int ChunkBytes = 4 * 1024 * 1024;

    /// <summary>Reads the whole file once; null when it changed while it was read.</summary>
    public static BackupFilePlan? Plan(IBackupReadHandle handle, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(handle);
        var before = handle.Refresh();
        var stream = handle.Content;
        stream.Position = 0;
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var chunks = new List<BackupChunkInfo>();
        var buffer = new byte[ChunkBytes];
        long total = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var read = stream.ReadAtLeast(buffer, ChunkBytes, throwOnEndOfStream: false);
            if (read == 0)
                break;
            whole.AppendData(buffer, 0, read);
            chunks.Add(new BackupChunkInfo { I = chunks.Count, Len = read, Sha256 = Convert.ToHexStringLower(SHA256.HashData(buffer.AsSpan(0, read))) });
            total += read;
            if (read < ChunkBytes)
                break;
        }
        if (total != before.Size || !handle.Refresh().SameContentMeta(before))
            return null;
        var sha = Convert.ToHexStringLower(whole.GetHashAndReset());
        var plan = new StringBuilder().Append(total).Append('|').Append(ChunkBytes).Append('|').Append(sha);
        foreach (var chunk in chunks)
            plan.Append('|').Append(chunk.Sha256);
        return new BackupFilePlan
        {
            Size = total, Meta = before, FileSha256 = sha, Chunks = chunks,
            PlanSha256 = BackupCrypto.Sha256Hex(Encoding.ASCII.GetBytes(plan.ToString())),
        };
    }

    /// <summary>One chunk as planned; null when the file no longer holds it.</summary>
    public static byte[]? ReadChunk(IBackupReadHandle handle, BackupChunkInfo chunk)
    {
        var bytes = new byte[chunk.Len];
        var stream = handle.Content;
        stream.Position = (long)chunk.I * ChunkBytes;
        if (stream.ReadAtLeast(bytes, chunk.Len, throwOnEndOfStream: false) != chunk.Len)
            return null;
        return Convert.ToHexStringLower(SHA256.HashData(bytes)) == chunk.Sha256 ? bytes : null;
    }
}
