namespace Patch.Management.Core.Backup;

/// <summary>The ids the backup protocol names its objects by (stores, devices, roots, uploads, restores).</summary>
public static class BackupObjectKey
{
    /// <summary>
    /// True for a UUID in its canonical lowercase form (<c>Guid.ToString("D")</c>), the only form the
    /// protocol writes, so an id that passes stands for one object under one spelling.
    /// </summary>
    public static bool IsUuid(string? text)
    {
        if (text is null || text.Length != 36)
            return false;
        for (var i = 0; i < 36; i++)
        {
            var c = text[i];
            var ok = i is 8 or 13 or 18 or 23 ? c == '-' : c is >= '0' and <= '9' or >= 'a' and <= 'f';
            if (!ok)
                return false;
        }
        return true;
    }
}
