using System.IO;

namespace Guardian.Core.Helpers;

/// <summary>
/// Finds a misplaced bundled <c>level.zip</c> so the repair job can
/// delete it.
///
/// <para>Pure path logic apart from the existence check.</para>
/// </summary>
public static class BundledLevelZip
{
    /// <summary>
    /// Leading and trailing backslashes ensure only a whole "Program Files" path segment is
    /// matched.
    /// </summary>
    private const string ProgramFiles32 = "\\Program Files (x86)\\";
    private const string ProgramFiles64 = "\\Program Files\\";

    /// <summary>
    /// Path of a <c>level.zip</c> in the update folder under the OTHER
    /// Program Files root than the configured one, or null when none
    /// exists there.
    /// </summary>
    public static string? FindStray(string? esetUpdateFolder)
    {
        // At most one variant exists, so this looks at a single folder.
        foreach (var variant in OtherProgramFilesVariants(esetUpdateFolder))
        {
            var candidate = System.IO.Path.Combine(variant, "level.zip");
            try
            {
                // Only the existence of the file is checked. A directory named level.zip is not
                // matched.
                if (System.IO.File.Exists(candidate)) return candidate;
            }
            catch (Exception)
            {
                // No access to that root - nothing to delete there.
            }
        }

        return null;
    }

    private static string[] OtherProgramFilesVariants(string? esetUpdateFolder)
    {
        if (string.IsNullOrEmpty(esetUpdateFolder)) return Array.Empty<string>();

        // The x86 form is tested first because "\Program Files\" is not a substring of "\Program
        // Files (x86)\". Testing in the other order would only swap two paths if that ever
        // changed.
        if (esetUpdateFolder.IndexOf(ProgramFiles32, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return new[] { Replace(esetUpdateFolder, ProgramFiles32, ProgramFiles64) };
        }

        if (esetUpdateFolder.IndexOf(ProgramFiles64, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return new[] { Replace(esetUpdateFolder, ProgramFiles64, ProgramFiles32) };
        }

        // Folders outside either Program Files root yield no candidate.
        return Array.Empty<string>();
    }

    private static string Replace(string value, string from, string to)
    {
        // Matches case-insensitively, the same way the callers do, so the index is never -1 here.
        // Only the first occurrence is replaced.
        var index = value.IndexOf(from, StringComparison.OrdinalIgnoreCase);
        return value.Substring(0, index) + to + value.Substring(index + from.Length);
    }
}
