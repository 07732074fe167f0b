using System.Text.Json;
using Patch.Management.EFCore.WindowsUpdate;
using Patch.Management.Server.Backup;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>The folder of the server's WU content cache, and the volume it lies on.</summary>
public sealed class WuContentStore(string folder, IBackupDisk io)
{
    public string Folder { get; } = Path.GetFullPath(folder);

    public IBackupDisk Io { get; } = io;
}

/// <summary>What the cache's content rows say about the releases they serve.</summary>
public static class WuContentPlanner
{
    /// <summary>The release ids a content row serves (its <c>release_ids</c> JSON array); none when unreadable.</summary>
    public static IEnumerable<long> ReleaseIds(WuContent row)
    {
        try
        {
            return JsonSerializer.Deserialize<long[]>(string.IsNullOrWhiteSpace(row.release_ids) ? "[]" : row.release_ids) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
