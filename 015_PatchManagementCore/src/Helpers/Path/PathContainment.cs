using System.IO;

namespace Patch.Management.Core.Helpers.Path;

/// <summary>Joins a name taken from a request to a folder only when the result stays inside that folder.</summary>
public static class PathContainment
{
    /// <summary>
    /// The full path of <paramref name="relative"/> below <paramref name="root"/>, or null when it
    /// leaves the folder (rooted, "..", another drive) or passes through a linked folder
    /// (a reparse point) on its way down. The file itself is not checked.
    /// </summary>
    public static string? ResolveUnder(string root, string relative)
    {
        if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(relative) || System.IO.Path.IsPathRooted(relative))
            return null;

        var rootFull = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(root));
        string full;
        try
        {
            full = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootFull, relative));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }

        // The separator keeps a sibling such as "C:\AppX" from passing for "C:\App".
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (!full.StartsWith(rootFull + System.IO.Path.DirectorySeparatorChar, comparison))
            return null;

        // Every folder between the root and the file must be a plain folder.
        for (var folder = System.IO.Path.GetDirectoryName(full);
             folder is not null && folder.Length > rootFull.Length;
             folder = System.IO.Path.GetDirectoryName(folder))
        {
            var info = new DirectoryInfo(folder);
            if (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                return null;
        }
        return full;
    }
}
