using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// The file operations Windows runs at the next boot (<c>PendingFileRenameOperations</c> and its
/// <c>2</c> twin): pairs of a source and a target (empty to delete), each path in NT form
/// (<c>\??\C:\...</c>, a target marked <c>!</c> to replace). An operation on the agent's own folder is
/// the agent's staged update; any other is someone else's.
/// </summary>
public static class WuPendingFileRenames
{
    public static WuRenameScan Classify(IReadOnlyList<string[]?> values, string? agentDirectory)
    {
        var root = Folder(agentDirectory);
        bool agent = false, other = false;
        foreach (var value in values)
        {
            if (value is null) continue;
            for (var i = 0; i < value.Length; i += 2)
            {
                var source = FilePath(value[i]);
                var target = i + 1 < value.Length ? FilePath(value[i + 1]) : string.Empty;
                if (source.Length == 0 && target.Length == 0) continue;
                if (root is not null && (Under(source, root) || Under(target, root))) agent = true;
                else other = true;
            }
        }
        return new WuRenameScan(agent, other);
    }

    private static string FilePath(string? entry)
    {
        var path = (entry ?? string.Empty).Trim().TrimStart('!');
        return path.StartsWith(@"\??\", StringComparison.Ordinal) ? path[4..] : path;
    }

    private static string? Folder(string? directory) =>
        string.IsNullOrWhiteSpace(directory) ? null : directory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

    private static bool Under(string path, string folder) =>
        path.Length > 0 && path.Replace('/', '\\').StartsWith(folder.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase);
}
