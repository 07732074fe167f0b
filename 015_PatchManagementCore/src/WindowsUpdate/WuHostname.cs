namespace Patch.Management.Core.WindowsUpdate;

/// <summary>Host names as the WU plane compares them: the short name in upper case.</summary>
public static class WuHostname
{
    /// <summary>The longest NetBIOS/DNS label this accepts.</summary>
    public const int MaxLength = 63;

    /// <summary>
    /// "pc-01.fleet.local" gives "PC-01". Null for a blank name or one with characters a host
    /// name cannot have.
    /// </summary>
    public static string? Normalize(string? hostname)
    {
        if (string.IsNullOrWhiteSpace(hostname)) return null;
        var name = hostname.Trim();
        var dot = name.IndexOf('.');
        if (dot >= 0) name = name[..dot];
        if (name.Length is 0 or > MaxLength) return null;
        return name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? name.ToUpperInvariant() : null;
    }

    /// <summary>
    /// True when the host matches the glob pattern (<c>*</c> any run, <c>?</c> one character),
    /// compared without case. A missing pattern or host never matches.
    /// </summary>
    public static bool Matches(string? pattern, string? host)
    {
        if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(host)) return false;
        int p = 0, h = 0, star = -1, resume = 0;
        while (h < host.Length)
        {
            if (p < pattern.Length && (pattern[p] == '?' || char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(host[h])))
            {
                p++;
                h++;
            }
            else if (p < pattern.Length && pattern[p] == '*')
            {
                // Remember the star; first let it match nothing, widen it on a later mismatch.
                star = p++;
                resume = h;
            }
            else if (star >= 0)
            {
                p = star + 1;
                h = ++resume;
            }
            else
            {
                return false;
            }
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }
}
