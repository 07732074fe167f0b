using System.Globalization;

namespace Patch.Management.Core.Backup;

/// <summary>The names a restore writes under: dated folders, numbered copies and its temporary file.</summary>
public static class BackupRestoreNames
{
    /// <summary>A folder name for the local time of a restore, e.g. <c>2026-03-01 14.05.09</c>.</summary>
    public static string Stamp(DateTime localTime)
        => localTime.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// The <paramref name="n"/>-th name tried for a file: the name itself first, then <c>report (2).docx</c>,
    /// <c>report (3).docx</c> … with the number before the extension.
    /// </summary>
    public static string Numbered(string name, int n)
    {
        if (n <= 1)
            return name;
        var dot = name.LastIndexOf('.');
        var suffix = " (" + n.ToString(CultureInfo.InvariantCulture) + ")";
        return dot <= 0 ? name + suffix : name.Substring(0, dot) + suffix + name.Substring(dot);
    }

    /// <summary>
    /// The temporary name a file is written under before it takes its final name: hidden-style, tied to the
    /// restore, and within the 255-character name limit however long <paramref name="name"/> is.
    /// </summary>
    public static string Temp(string name, string restoreId)
    {
        var id = restoreId.Length > 8 ? restoreId.Substring(0, 8) : restoreId;
        var stem = name.Length > 200 ? name.Substring(0, 200) : name;
        return "~" + stem + "." + id + ".restoring";
    }
}
