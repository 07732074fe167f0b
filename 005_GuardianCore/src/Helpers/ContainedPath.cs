namespace Guardian.Core.Helpers;

/// <summary>Resolves a relative name inside a folder, refusing names that lead out of it.</summary>
public static class ContainedPath
{
    /// <summary>
    /// True with the full path when <paramref name="relativePath"/> stays inside
    /// <paramref name="root"/>; false for a rooted name or one that climbs out ("..\x.dll").
    /// </summary>
    public static bool TryResolve(string root, string relativePath, out string fullPath)
    {
        fullPath = string.Empty;
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(relativePath)
            || System.IO.Path.IsPathRooted(relativePath))
        {
            return false;
        }

        var rootFull = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(root))
            + System.IO.Path.DirectorySeparatorChar;
        var candidate = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootFull, relativePath));
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (!candidate.StartsWith(rootFull, comparison))
        {
            return false;
        }

        fullPath = candidate;
        return true;
    }
}
