using System.Buffers.Text;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Patch.Management.Client.Backup;

/// <summary>Opaque tray cursor: base64url(&lt;server cursor&gt;.&lt;skip&gt;).</summary>
public static class BackupTrayCursor
{
    /// <summary>
    /// Example: Encode("abc", 20) encodes the ASCII text "abc.20".
    /// </summary>
    public static string Encode(string serverCursor, int skip)
        => Base64Url.EncodeToString(Encoding.ASCII.GetBytes(serverCursor + "." + skip.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Initial tray pages start at "0", while successive pages are opaque cursors. The decoder
    /// accepts only strict unpadded ASCII base64url of a server cursor of 1 to 80 characters
    /// plus a 1-digit through 4-digit skip of at most 1000.
    /// </summary>
    public static bool TryDecode(string cursor, out string serverCursor, out int skip)
    {
        serverCursor = "0";
        skip = 0;
        // "0" marks the first page and is never base64-decoded.
        if (cursor == "0") return true;
        // Length is capped before decoding so oversized input is rejected cheaply.
        if (cursor is null || cursor.Length > 128) return false;
        byte[] bytes;
        try { bytes = Base64Url.DecodeFromChars(cursor.AsSpan()); }
        catch (FormatException) { return false; }
        var decoded = Encoding.ASCII.GetString(bytes);
        var m = Decoded.Match(decoded);
        // Re-encoding must reproduce the input exactly, so padded or otherwise non-canonical
        // spellings of the same bytes are rejected.
        if (!m.Success || Base64Url.EncodeToString(bytes) != cursor) return false;
        if (!int.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out skip)
            || skip > 1000) return false;
        serverCursor = m.Groups[1].Value;
        return true;
    }

    /// <summary>
    /// The timeout bounds matching time on decoded input.
    /// </summary>
    private static readonly Regex Decoded = new(
        @"\A([A-Za-z0-9_-]{1,80})\.(0|[1-9][0-9]{0,3})\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
}
