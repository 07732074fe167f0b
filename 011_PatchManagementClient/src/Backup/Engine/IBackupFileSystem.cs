using Microsoft.Win32.SafeHandles;
using Patch.Management.Core.Backup;

namespace Patch.Management.Client.Backup.Engine;

/// <summary>One name in a folder listing: sizes and times only, never content. Times are FILETIME ticks (UTC).</summary>
public sealed record BackupDirItem(string Name, bool IsDirectory, int Attrs, long Size, long MtimeTicks, long CtimeTicks);

/// <summary>What a backup root is now: its final path, identity and file system, or why it cannot be used.</summary>
public sealed record BackupRootProbe(string? Error, string FinalPath, string? Identity, string? FileSystem)
{
    public static BackupRootProbe Fail(string error) => new(error, string.Empty, null, null);
}

/// <summary>What one scan of a root found.</summary>
public sealed class BackupScanResult
{
    /// <summary>False when a folder could not be listed, so absences are not to be trusted.</summary>
    public bool Complete { get; set; } = true;
    public bool RootEmpty { get; set; }
    public long FilesSeen { get; set; }
    public long Changed { get; set; }
    public long Absent { get; set; }
    public long UnreadableFolders { get; set; }
}

/// <summary>The file system as the backup reads it.</summary>
public interface IBackupFileSystem
{
    /// <summary>The names in <paramref name="folder"/>; a folder that cannot be listed throws IOException or UnauthorizedAccessException.</summary>
    IReadOnlyList<BackupDirItem> List(string folder);

    /// <summary>The form two names of one folder are compared in.</summary>
    string NameKey(string name);

    string Combine(string folder, string name);

    BackupRootProbe ProbeRoot(string path);

    /// <summary>A root path in its normal form; false for a path that cannot be a local root.</summary>
    bool TryNormalizeRoot(string path, out string normalized);

    /// <summary>Lets the service read files past their access rules; false with the reason when it cannot.</summary>
    bool TryEnableBackupPrivilege(out string? reason);

    /// <summary>The open file's size, times, attributes and identity, and how many names it has.</summary>
    BackupFileMeta Stat(FileStream file, out int links);
}

/// <summary>The people of the machine, their known folders and the machine's own backup settings.</summary>
public interface IBackupHost
{
    /// <summary>Folders no root may be in or hold (the system, the programs, this service).</summary>
    IReadOnlyList<string> ForbiddenFolders();

    IReadOnlyList<BackupProfile> Profiles();

    BackupKnownFolderPath? KnownFolderPath(BackupProfile profile, string knownFolder);

    /// <summary>The folders an administrator of this machine allows as fixed roots.</summary>
    IReadOnlyList<string> AllowedRoots();

    /// <summary>True while the older file backup client is installed; the backup then stays off.</summary>
    bool LegacyFileBackupInstalled();

    /// <summary>An account's name for display, or null.</summary>
    string? AccountName(string sid);
}

/// <summary>
/// The file system with the platform's own APIs; what only the platform can tell (a folder's and a
/// file's identity, the backup privilege) is left to <see cref="WindowsBackupFileSystem"/> and the
/// stand-in off Windows.
/// </summary>
public abstract class BackupFileSystem : IBackupFileSystem
{
    private static readonly EnumerationOptions Listing = new()
    {
        AttributesToSkip = 0, IgnoreInaccessible = false, RecurseSubdirectories = false, ReturnSpecialDirectories = false,
    };

    public IReadOnlyList<BackupDirItem> List(string folder)
    {
        var items = new List<BackupDirItem>();
        foreach (var info in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", Listing))
        {
            // A link is never walked: it is listed as a file, which the reader then refuses.
            var link = info.LinkTarget is not null || (info.Attributes & FileAttributes.ReparsePoint) != 0;
            var dir = !link && info is DirectoryInfo;
            items.Add(new BackupDirItem(info.Name, dir, (int)info.Attributes, info is FileInfo file && !link ? file.Length : 0,
                info.LastWriteTimeUtc.ToFileTimeUtc(), info.CreationTimeUtc.ToFileTimeUtc()));
        }
        return items;
    }

    public string NameKey(string name) => BackupPathRules.KeyForm(name);

    public string Combine(string folder, string name) => Path.Combine(folder, name);

    public BackupRootProbe ProbeRoot(string path)
    {
        if (!TryNormalizeRoot(path, out var full))
            return BackupRootProbe.Fail("root_unsupported");
        try
        {
            var dir = new DirectoryInfo(full);
            if (!dir.Exists)
                return BackupRootProbe.Fail("missing");
            if (dir.LinkTarget is not null || (dir.Attributes & FileAttributes.ReparsePoint) != 0)
                return BackupRootProbe.Fail("root_link");
            var drive = new DriveInfo(full);
            if (drive.DriveType is DriveType.Network or DriveType.CDRom or DriveType.NoRootDirectory)
                return BackupRootProbe.Fail("root_unsupported");
            return new BackupRootProbe(null, full, FolderIdentity(full), drive.DriveFormat);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return BackupRootProbe.Fail("missing");
        }
    }

    public bool TryNormalizeRoot(string path, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
            return false;
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full) ?? string.Empty;
            normalized = full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
            return true;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    public abstract bool TryEnableBackupPrivilege(out string? reason);

    public BackupFileMeta Stat(FileStream file, out int links)
    {
        ArgumentNullException.ThrowIfNull(file);
        var info = new FileInfo(file.Name);
        var fileRef = FileIdentity(file.SafeFileHandle, out links);
        return new BackupFileMeta(file.Length, info.LastWriteTimeUtc.ToFileTimeUtc(), info.CreationTimeUtc.ToFileTimeUtc(),
            (int)info.Attributes, fileRef);
    }

    /// <summary>What tells one folder from another that took its place (volume and file id).</summary>
    protected abstract string? FolderIdentity(string path);

    /// <summary>The open file's id on its volume, and how many names it has.</summary>
    protected abstract string? FileIdentity(SafeFileHandle file, out int links);
}
