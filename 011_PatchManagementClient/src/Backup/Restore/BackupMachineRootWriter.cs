/*
 * Restores one staged file into an operator-restored folder under the client folder, running the
 * work on the thread pool. Write checks the path segments and makes sure the folder exists. It
 * then creates each parent directory, stopping at any step that leaves the folder, is a link or is
 * a file. The content is copied to a temporary name, flushed, given the backed-up write time and
 * moved to the first free numbered name.
 */
using Microsoft.Extensions.Logging;
using Patch.Management.Client.Backup.Engine;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Helpers.Security.Folders;

namespace Patch.Management.Client.Backup.Restore;

/// <summary>Writes one already-staged file under the client folder's operator-restored directory.</summary>
public sealed class BackupMachineRootWriter : IBackupRestoreWriter
{
    public const string FolderName = "operator-restored";
    private readonly string _folder;
    private readonly IFolderSecurity _security;
    private readonly ILogger<BackupMachineRootWriter> _logger;

    public BackupMachineRootWriter(string clientFolder, IFolderSecurity security, ILogger<BackupMachineRootWriter> logger)
    {
        if (string.IsNullOrWhiteSpace(clientFolder)) throw new ArgumentException("The backup-client folder is required.", nameof(clientFolder));
        // Stored as a full path so the prefix check in Contained compares normalized forms.
        _folder = Path.Combine(Path.GetFullPath(clientFolder), FolderName);
        _security = security ?? throw new ArgumentNullException(nameof(security));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Folder => _folder;

    public Task<BackupRestoreWriteResult> WriteAsync(BackupRestoreWrite write, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(write);
        return Task.Run(() => Write(write, ct), ct);
    }

    private BackupRestoreWriteResult Write(BackupRestoreWrite write, CancellationToken ct)
    {
        if (write.Segments is null || write.Segments.Count == 0) return BackupRestoreWriteResult.Fail("write_failed");
        foreach (var s in write.Segments)
        {
            // A backslash is rejected here even where the shared path rules would allow it.
            if (!BackupPathRules.TryValidate(s, out _) || s.Contains('\\')) return BackupRestoreWriteResult.Fail("invalid_manifest");
        }
        if (!ProtectedFolders.TryEnsureChild(_security, _folder, out var reason))
        {
            _logger.LogWarning("Backup operator restore folder is not usable: {Reason}", reason);
            return BackupRestoreWriteResult.Fail("write_failed");
        }
        try
        {
            var current = _folder;
            // Every segment but the last is a directory, checked before it is created, so a link
            // or file anywhere in the chain fails with target_link.
            for (var i = 0; i < write.Segments.Count - 1; i++)
            {
                current = Path.Combine(current, write.Segments[i]);
                if (!Contained(current) || IsLink(current) || File.Exists(current)) return BackupRestoreWriteResult.Fail("target_link");
                Directory.CreateDirectory(current);
            }
            var name = write.Segments[^1];
            var temp = Path.Combine(current, BackupRestoreNames.Temp(name, write.RestoreId));
            if (!Contained(temp)) return BackupRestoreWriteResult.Fail("target_link");
            using (var source = new FileStream(write.StagingPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A length that differs from the manifest size fails as hash_mismatch before any
                // temporary file exists.
                if (source.Length != write.Size) return BackupRestoreWriteResult.Fail("hash_mismatch");
                // CreateNew fails if the temporary name already exists; write-through and
                // Flush(true) put the bytes on disk before the move.
                using var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough);
                source.CopyTo(target);
                target.Flush(true);
            }
            File.SetLastWriteTimeUtc(temp, DateTime.FromFileTimeUtc(write.MtimeTicks));
            // Takes the first of names 1 to 100 that is no file, directory or link; with all
            // taken, the temporary copy is deleted and write_failed returned.
            for (var n = 1; n <= 100; n++)
            {
                // The cancellation exception is not caught below, so it reaches the caller instead
                // of becoming a result code.
                ct.ThrowIfCancellationRequested();
                var finalName = BackupRestoreNames.Numbered(name, n);
                var final = Path.Combine(current, finalName);
                if (File.Exists(final) || Directory.Exists(final) || IsLink(final)) continue;
                File.Move(temp, final);
                var info = new FileInfo(final);
                return new(null, new BackupFileMeta(info.Length, info.LastWriteTimeUtc.ToFileTimeUtc(), info.CreationTimeUtc.ToFileTimeUtc(), (int)info.Attributes, null), false, finalName, final, null);
            }
            File.Delete(temp);
            return BackupRestoreWriteResult.Fail("write_failed");
        }
        catch (UnauthorizedAccessException) { return BackupRestoreWriteResult.Fail("access_denied"); }
        catch (IOException e)
        {
            // Only the low 16 bits of the HResult are compared: 39 and 112 give disk_full, any
            // other code gives write_failed.
            var hr = e.HResult & 0xffff;
            return BackupRestoreWriteResult.Fail(hr is 39 or 112 ? "disk_full" : "write_failed");
        }
    }

    private bool Contained(string path)
    {
        var full = Path.GetFullPath(path);
        // The appended separator keeps a sibling such as operator-restored2, and the folder
        // itself, from counting as inside; case is ignored.
        return full.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLink(string path)
    {
        var f = new FileInfo(path);
        // A path with no file is tested as a directory, where a link target or the reparse-point
        // attribute counts as a link.
        if (!f.Exists)
        {
            var d = new DirectoryInfo(path);
            return d is { Exists: true } && (d.LinkTarget is not null || (d.Attributes & FileAttributes.ReparsePoint) != 0);
        }
        return f.LinkTarget is not null;
    }
}
