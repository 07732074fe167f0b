using Patch.Management.Client.Backup.Engine;
using Patch.Management.Core.Backup;

namespace Patch.Management.Client.Backup.Restore;

/// <summary>One proven file in staging and where it goes: <see cref="Segments"/> below <see cref="BasePath"/> (or the writer's own folder).</summary>
public sealed record BackupRestoreWrite
{
    public string RestoreId { get; init; } = string.Empty;
    public int SessionId { get; init; }
    public string? RequesterSid { get; init; }
    /// <summary>Asked by an administrator from the tray.</summary>
    public bool Elevated { get; init; }
    /// <summary><c>copy</c> or <c>replace</c>.</summary>
    public string Mode { get; init; } = "copy";
    public string? BasePath { get; init; }
    public string StagingPath { get; init; } = string.Empty;
    public long Size { get; init; }
    public long MtimeTicks { get; init; }
    public DateTime LocalTime { get; init; }
    public IReadOnlyList<string> Segments { get; init; } = [];
    /// <summary>The live file as last backed up; a live file that differs from it is kept as a conflict copy.</summary>
    public BackupFileMeta? SyncedMeta { get; init; }
}

/// <summary>What a write did: the file's meta and names, or the error code.</summary>
public sealed record BackupRestoreWriteResult(string? Error, BackupFileMeta? Meta, bool ConflictKept, string? FinalName,
    string? TargetPath, string? ConflictName)
{
    public static BackupRestoreWriteResult Fail(string error) => new(error, null, false, null, null, null);
}

/// <summary>Puts a staged restore in its place.</summary>
public interface IBackupRestoreWriter
{
    Task<BackupRestoreWriteResult> WriteAsync(BackupRestoreWrite write, CancellationToken ct);
}

/// <summary>The free space where restores are staged.</summary>
public interface IBackupStagingSpace
{
    /// <summary>Free bytes on the volume of <paramref name="path"/>; null when unknown.</summary>
    long? FreeBytes(string path);
}

/// <summary>Whether a person is logged on, and in which session.</summary>
public interface IBackupSessionFinder
{
    int? SessionOf(string? sid);
}

public sealed class BackupStagingSpace : IBackupStagingSpace
{
    public long? FreeBytes(string path)
    {
        try
        {
            return new DriveInfo(Path.GetFullPath(path)).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}

/// <summary>
/// Writes restores into a person's own folders (<see cref="BackupRestoreWrite.BasePath"/>): a copy
/// under a free numbered name; a replacement in place, keeping a live file that changed since its
/// backup as a numbered conflict copy beside it. Every file is written under a temporary name first.
/// </summary>
public sealed class BackupProfileWriter : IBackupRestoreWriter
{
    public Task<BackupRestoreWriteResult> WriteAsync(BackupRestoreWrite write, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(write);
        return Task.Run(() => Write(write, ct), ct);
    }

    private static BackupRestoreWriteResult Write(BackupRestoreWrite write, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(write.BasePath) || write.Segments.Count == 0)
            return BackupRestoreWriteResult.Fail("write_failed");
        if (write.Segments.Any(s => !BackupPathRules.TryValidate(s, out _) || s.Contains('\\')))
            return BackupRestoreWriteResult.Fail("invalid_manifest");
        string? temp = null;
        try
        {
            var folder = Path.GetFullPath(write.BasePath);
            foreach (var segment in write.Segments.Take(write.Segments.Count - 1))
            {
                folder = Path.Combine(folder, segment);
                if (File.Exists(folder) || new DirectoryInfo(folder) is { Exists: true, LinkTarget: not null })
                    return BackupRestoreWriteResult.Fail("target_link");
                Directory.CreateDirectory(folder);
            }
            var name = write.Segments[^1];
            temp = Path.Combine(folder, BackupRestoreNames.Temp(name, write.RestoreId));
            using (var source = new FileStream(write.StagingPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (source.Length != write.Size)
                    return BackupRestoreWriteResult.Fail("hash_mismatch");
                using var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough);
                source.CopyTo(target);
                target.Flush(true);
            }
            File.SetLastWriteTimeUtc(temp, DateTime.FromFileTimeUtc(write.MtimeTicks));
            var live = new FileInfo(Path.Combine(folder, name));
            string? conflict = null;
            if (write.Mode != "replace" || live.Exists && live.LinkTarget is not null)
            {
                name = Free(folder, name, 1) ?? throw new IOException("no free name");
            }
            else if (live.Exists && !new BackupFileMeta(live.Length, live.LastWriteTimeUtc.ToFileTimeUtc(), 0, 0, null).SameContentMeta(write.SyncedMeta))
            {
                // The live file changed since it was backed up: it stays, under a free numbered name.
                conflict = Free(folder, name, 2) ?? throw new IOException("no free name");
                File.Move(live.FullName, Path.Combine(folder, conflict));
            }
            ct.ThrowIfCancellationRequested();
            var final = Path.Combine(folder, name);
            File.Move(temp, final, overwrite: write.Mode == "replace");
            var info = new FileInfo(final);
            return new(null, new BackupFileMeta(info.Length, info.LastWriteTimeUtc.ToFileTimeUtc(), info.CreationTimeUtc.ToFileTimeUtc(),
                (int)info.Attributes, null), conflict is not null, name, final, conflict);
        }
        catch (UnauthorizedAccessException)
        {
            return BackupRestoreWriteResult.Fail("access_denied");
        }
        catch (IOException e)
        {
            return BackupRestoreWriteResult.Fail((e.HResult & 0xffff) is 39 or 112 ? "disk_full" : "write_failed");
        }
        finally
        {
            if (temp is not null && File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>The first numbered name from <paramref name="from"/> on that nothing in the folder holds.</summary>
    private static string? Free(string folder, string name, int from)
    {
        for (var n = from; n <= 100; n++)
        {
            var candidate = BackupRestoreNames.Numbered(name, n);
            var path = Path.Combine(folder, candidate);
            if (!File.Exists(path) && !Directory.Exists(path))
                return candidate;
        }
        return null;
    }
}
