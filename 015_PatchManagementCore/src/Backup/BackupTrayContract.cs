using System.Globalization;
using System.Text.Json;

namespace Patch.Management.Core.Backup;

/// <summary>
/// The backup commands a tray or the backup GUI sends the PM client service over its status pipe: one
/// ASCII line <c>BK_VERB[:arg…]</c> out, one <see cref="BackupTrayResponse"/> (BackupJson) back.
/// <code>
/// BK_STATUS  BK_SYNC_NOW  BK_RESUME  BK_ROOTS  BK_NOTICES  BK_DIAG
/// BK_LIST:&lt;root id&gt;:&lt;folder entry id, 0 = top&gt;:&lt;cursor&gt;     BK_VERSIONS:&lt;entry id&gt;:&lt;cursor&gt;
/// BK_DELETED:&lt;root id&gt;:&lt;cursor&gt;     BK_RESTORE:&lt;revision id&gt;[:copy|replace]
/// BK_RESTORE_DELETED:&lt;file id&gt;     BK_RESTORE_STATUS:&lt;restore id&gt;     BK_NOTICE_ACK:&lt;notice id&gt;
/// BK_PAUSE:&lt;minutes&gt;     BK_EXCLUDE:&lt;entry id&gt;     BK_INCLUDE:&lt;entry id&gt;
/// </code>
/// Ids are UUIDs or decimal numbers; a cursor is <c>0</c> or up to 128 of <c>A-Z a-z 0-9 _ -</c>.
/// Also built for net48 (the trays).
/// </summary>
public static class BackupTrayContract
{
    private const string Prefix = "BK_";
    private const int MaxLineLength = 256;

    /// <summary>True for a line meant for the backup commands, valid or not.</summary>
    public static bool IsBackupRequest(string? line) => line is not null && line.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Parses one command line; false for an unknown verb, a wrong number of fields or a malformed field.</summary>
    public static bool TryParse(string? line, out BackupTrayRequest request)
    {
        request = new BackupTrayRequest();
        if (line is null || line.Length > MaxLineLength || !IsBackupRequest(line))
            return false;
        var f = line.Split(':');
        request.Token = f[0];
        switch (f[0])
        {
            case "BK_STATUS" or "BK_SYNC_NOW" or "BK_RESUME" or "BK_ROOTS" or "BK_NOTICES" or "BK_DIAG":
                return f.Length == 1;
            case "BK_LIST":
                if (f.Length != 4 || !BackupObjectKey.IsUuid(f[1]) || !Id(f[2], true, out var folder) || !Cursor(f[3]))
                    return false;
                request.RootId = f[1];
                request.EntryId = folder;
                request.Cursor = f[3];
                return true;
            case "BK_VERSIONS":
                if (f.Length != 3 || !Id(f[1], false, out var entry) || !Cursor(f[2]))
                    return false;
                request.EntryId = entry;
                request.Cursor = f[2];
                return true;
            case "BK_DELETED":
                if (f.Length != 3 || !BackupObjectKey.IsUuid(f[1]) || !Cursor(f[2]))
                    return false;
                request.RootId = f[1];
                request.Cursor = f[2];
                return true;
            case "BK_RESTORE":
                if (f.Length is not (2 or 3) || !Id(f[1], false, out var revision) || f.Length == 3 && f[2] is not ("copy" or "replace"))
                    return false;
                request.RevisionId = revision;
                request.Mode = f.Length == 3 ? f[2] : null;
                return true;
            case "BK_RESTORE_DELETED":
                if (f.Length != 2 || !Id(f[1], false, out var file))
                    return false;
                request.FileId = file;
                return true;
            case "BK_RESTORE_STATUS":
                if (f.Length != 2 || !BackupObjectKey.IsUuid(f[1]))
                    return false;
                request.RestoreId = f[1];
                return true;
            case "BK_NOTICE_ACK":
                if (f.Length != 2 || !BackupObjectKey.IsUuid(f[1]))
                    return false;
                request.NoticeId = f[1];
                return true;
            case "BK_PAUSE":
                if (f.Length != 2 || f[1].Length is 0 or > 5 || !f[1].All(c => c is >= '0' and <= '9'))
                    return false;
                request.Minutes = int.Parse(f[1], CultureInfo.InvariantCulture);
                return true;
            case "BK_EXCLUDE" or "BK_INCLUDE":
                if (f.Length != 2 || !Id(f[1], false, out var ruled))
                    return false;
                request.EntryId = ruled;
                return true;
            default:
                return false;
        }
    }

    /// <summary>The answer as sent on the pipe.</summary>
    public static byte[] Serialize(BackupTrayResponse response) => BackupJson.Serialize(response);

    /// <summary>An answer read from the pipe; null when it is not one.</summary>
    public static BackupTrayResponse? Deserialize(byte[] answer)
    {
        try
        {
            return BackupJson.Deserialize<BackupTrayResponse>(answer);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A decimal id without sign or leading zero; 0 only where <paramref name="zero"/> allows it.</summary>
    private static bool Id(string text, bool zero, out long id)
    {
        id = 0;
        if (text == "0")
            return zero;
        return text.Length is > 0 and <= 19 && text[0] != '0' && text.All(c => c is >= '0' and <= '9')
            && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id);
    }

    private static bool Cursor(string text)
        => text.Length is > 0 and <= 128
            && text.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-');
}

/// <summary>Whose data a tray request is about: the caller's own, or the machine's fixed roots (administrators only).</summary>
public enum BackupTrayScope
{
    User,
    Fixed
}

/// <summary>One parsed command line; the fields its verb does not carry keep their defaults.</summary>
public sealed class BackupTrayRequest
{
    public string Token { get; set; } = string.Empty;
    public BackupTrayScope Scope { get; set; }
    public string? RootId { get; set; }
    public long EntryId { get; set; }
    public string? Cursor { get; set; }
    public long RevisionId { get; set; }
    public string? Mode { get; set; }
    public long FileId { get; set; }
    public string? RestoreId { get; set; }
    public string? NoticeId { get; set; }
    public int? Minutes { get; set; }
}
