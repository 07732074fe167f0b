namespace Patch.Management.Core.Backup;

/// <summary>
/// What the backup protocol accepts as a file path and as display text, the same on the client and the
/// server. A path is relative to its backup root, its segments joined by <c>\</c>; each segment is a name
/// Windows can create: 1 to 255 characters, none of <c>&lt;&gt;:"/\|?*</c> or controls, not <c>.</c> or
/// <c>..</c>, no trailing dot or space, no device name (CON, NUL, COM1 …), no unpaired surrogate.
/// </summary>
public static class BackupPathRules
{
    private const int MaxPathLength = 32000;
    private const int MaxSegmentLength = 255;

    private static readonly string[] DeviceNames =
    [
        "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$",
        "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
        "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9"
    ];

    /// <summary>
    /// True when <paramref name="path"/> is a valid relative path (a single name is one too); otherwise
    /// <paramref name="reason"/> says why: <c>empty</c>, <c>too_long</c>, <c>empty_segment</c>,
    /// <c>dot_segment</c>, <c>invalid_char</c>, <c>trailing_dot_or_space</c> or <c>device_name</c>.
    /// </summary>
    public static bool TryValidate(string? path, out string? reason)
    {
        reason = null;
        if (string.IsNullOrEmpty(path))
            reason = "empty";
        else if (path!.Length > MaxPathLength)
            reason = "too_long";
        else
        {
            foreach (var segment in path.Split('\\'))
            {
                reason = SegmentProblem(segment);
                if (reason is not null)
                    break;
            }
        }
        return reason is null;
    }

    /// <summary>
    /// The form two paths are compared in: Windows names differ only in case for the same file, so the
    /// key is the path in invariant upper case.
    /// </summary>
    public static string KeyForm(string path) => path.ToUpperInvariant();

    /// <summary>
    /// True for text that may be shown as it is: not null or blank, at most <paramref name="maxLength"/>
    /// characters, no control or line-break characters, no bidirectional override and no unpaired surrogate.
    /// </summary>
    public static bool IsDisplayText(string? text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text) || text!.Length > maxLength)
            return false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsControl(c) || c is '\u2028' or '\u2029' or >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069')
                return false;
            if (char.IsSurrogate(c) && !(char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[++i])))
                return false;
        }
        return true;
    }

    private static string? SegmentProblem(string segment)
    {
        if (segment.Length == 0)
            return "empty_segment";
        if (segment.Length > MaxSegmentLength)
            return "too_long";
        if (segment is "." or "..")
            return "dot_segment";
        for (var i = 0; i < segment.Length; i++)
        {
            var c = segment[i];
            if (c < ' ' || c is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*')
                return "invalid_char";
            if (char.IsSurrogate(c) && !(char.IsHighSurrogate(c) && i + 1 < segment.Length && char.IsLowSurrogate(segment[++i])))
                return "invalid_char";
        }
        if (segment[segment.Length - 1] is '.' or ' ')
            return "trailing_dot_or_space";
        var dot = segment.IndexOf('.');
        var stem = (dot < 0 ? segment : segment.Substring(0, dot)).TrimEnd(' ');
        return Array.IndexOf(DeviceNames, stem.ToUpperInvariant()) >= 0 ? "device_name" : null;
    }
}
