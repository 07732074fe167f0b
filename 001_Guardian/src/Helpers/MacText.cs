namespace Guardian.Helpers;

/// <summary>
/// Canonical display text of a MAC address for the user-facing text outlets. The
/// inventory stores the bare twelve hex digits without separators; the short-MAC
/// line of the detail windows and the report's device identifier print the
/// conventional six colon-separated octets instead. Pure text transformation — no
/// dependency, no WPF.
/// </summary>
public static class MacText
{
    /// <summary>
    /// Formats a bare twelve hex digit MAC as colon-separated octets with uppercase
    /// hex digits ("AABBCCDDEEFF" -> "AA:BB:CC:DD:EE:FF"). Lowercase digits become
    /// uppercase; surrounding whitespace and the separators of an already formatted
    /// input are dropped first. Anything that does not reduce to exactly six hex
    /// octets stays verbatim (trimmed) — a partial MAC is shown as the server
    /// reported it rather than guessed at; nothing hides. Null, empty or
    /// all-whitespace input returns null.
    /// </summary>
    public static string? Format(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
            return null;
        // Keeps only hex digits, so ":", "-" and "." separators disappear. "aa-bb-cc-dd-ee-ff"
        // leaves twelve digits.
        var hex = new string(mac.Where(Uri.IsHexDigit).ToArray());
        // Eleven or thirteen digits come back as the trimmed input, separators included.
        if (hex.Length != 12)
            return mac.Trim();
        hex = hex.ToUpperInvariant();
        // Octet i takes characters 2i and 2i+1.
        return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
    }

    /// <summary>
    /// The NIC MAC set formatted with <see cref="Format"/>, in order, skipping
    /// entries that format to null and dropping case-insensitive duplicates (keeps
    /// the first). No surviving entry gives an empty list; null input gives null.
    /// </summary>
    public static List<string> FormatAll(IEnumerable<string>? macs) => macs == null
        ? null!
        : macs.Select(Format).Where(m => m != null).Select(m => m!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
