namespace Patch.Management.Server.Backup;

/// <summary>Where the backup store keeps its files: the store folder (setting <c>Backup:StoreFolder</c>,
/// by default <c>&lt;ProgramData&gt;\Albetro\PatchManagement\backup-store</c>), its store file naming the store
/// and key it belongs to, and one sealed file per chunk below <c>chunks\&lt;first two&gt;\</c>.</summary>
public sealed class BackupStorePaths
{
    public BackupStorePaths(string? store)
    {
        Store = Path.GetFullPath(string.IsNullOrWhiteSpace(store) ? DefaultStore : store);
        StoreFile = Path.Combine(Store, "backup-store.json");
    }

    public static string DefaultStore => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Albetro", "PatchManagement", "backup-store");

    public string Store { get; }

    public string StoreFile { get; }

    /// <summary>The file of one chunk; <paramref name="chunkKey"/> is the 64-hex name the index key gives it.</summary>
    public string Chunk(string chunkKey) => Path.Combine(Store, "chunks", chunkKey[..2], chunkKey);
}

/// <summary>The store file: which store and key the folder holds data of.</summary>
public sealed class BackupStoreFile
{
    public string StoreId { get; set; } = "";
    public string KeyId { get; set; } = "";
    public long CreatedMs { get; set; }
}

/// <summary>Free and total bytes of the volume a path lies on; null when it cannot be told.</summary>
public interface IBackupDisk
{
    long? FreeBytes(string path);
    long? TotalBytes(string path);
}

public sealed class BackupDisk : IBackupDisk
{
    public long? FreeBytes(string path) => Ask(path, d => d.AvailableFreeSpace);

    public long? TotalBytes(string path) => Ask(path, d => d.TotalSize);

    private static long? Ask(string path, Func<DriveInfo, long> what)
    {
        try
        {
            // Windows names a volume by its root; elsewhere any path names the file system it lies on.
            var full = Path.GetFullPath(path);
            return what(new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(full) ?? full : full));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
