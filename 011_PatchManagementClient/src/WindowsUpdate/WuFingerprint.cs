/*
 * Computes a lowercase-hex HMAC-SHA256 hardware fingerprint from a site reference, UUID and
 * serial, after IsPlaceholder blanks out firmware filler values.
 */
using System.Security.Cryptography;
using System.Text;

namespace Patch.Management.Client.WindowsUpdate;

public static class WuFingerprint
{
    public static string? Compute(byte[]? key, string? siteRef, string? uuid, string? serial)
    {
        // A null key or one under 16 bytes yields null.
        if (key == null || key.Length < 16) return null;
        // Only the UUID is uppercased, so its case never changes the hash; the serial keeps its
        // case.
        var u = IsPlaceholder(uuid) ? string.Empty : uuid!.Trim().ToUpperInvariant();
        var s = IsPlaceholder(serial) ? string.Empty : serial!.Trim();
        // With both identifiers blanked there is no identity, so null.
        if (u.Length == 0 && s.Length == 0) return null;
        // Colons keep fields apart: site "s1", UUID "AB", no serial gives "s1:AB:".
        var material = Encoding.UTF8.GetBytes((siteRef ?? string.Empty) + ":" + u + ":" + s);
        return Convert.ToHexStringLower(HMACSHA256.HashData(key, material));
    }

    /// <summary>
    /// Firmware placeholder values that never count as hardware identity.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "To be filled by O.E.M.", "To Be Filled By O.E.M.", "Default string", "System Serial Number",
        "Chassis Serial Number", "Not Specified", "Not Applicable", "None", "N/A", "NA",
        "Invalid", "0", "123456789", "Base Board Serial Number",
    };

    internal static bool IsPlaceholder(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        var v = value!.Trim();
        if (Placeholders.Contains(v)) return true;
        // Dashes and spaces are ignored, so "0000-0000" or "FF FF" counts as a placeholder.
        var core = v.Where(c => c != '-' && c != ' ').ToArray();
        return core.Length == 0 || core.All(c => c == '0') || core.All(c => c is 'F' or 'f');
    }
}
