using System.Text.RegularExpressions;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>Bounds what a PM server's inventory answer may ask the client to collect.</summary>
public static class WuInventoryLimits
{
    /// <summary>Entries kept per list.</summary>
    public const int MaxListEntries = 200;

    /// <summary>Fingerprint keys shorter or longer than these are ignored.</summary>
    public const int MinKeyBytes = 16;
    public const int MaxKeyBytes = 64;

    private static readonly Regex KbPrefix = new(@"\AKB[0-9]{0,8}\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// The answer with every list cut to its bound: KB prefixes well formed and upper case, ESU ids
    /// of years 1 to 9 as GUIDs, vendor names of 2 to 100 characters; an unusable fingerprint key is
    /// dropped. Null stays null.
    /// </summary>
    public static WuLanInventoryResponse? Bound(WuLanInventoryResponse? response)
    {
        if (response is null) return null;
        response.HotfixWatch = response.HotfixWatch?
            .Where(p => p is not null).Select(p => p.Trim().ToUpperInvariant())
            .Where(p => KbPrefix.IsMatch(p)).Distinct(StringComparer.Ordinal).Take(MaxListEntries).ToList();
        response.EsuActivationIds = response.EsuActivationIds?
            .Where(i => i is { Year: >= 1 and <= 9 } && Guid.TryParseExact(i.Id, "D", out _))
            .Take(MaxListEntries).ToList();
        response.OtOemList = response.OtOemList?
            .Where(o => o is not null).Select(o => o.Trim())
            .Where(o => o.Length is >= 2 and <= 100).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxListEntries).ToList();
        if (FingerprintKeyBytes(response.FingerprintKey) is null) response.FingerprintKey = null;
        return response;
    }

    /// <summary>The decoded fingerprint key, or null when it is absent, not Base64 or of the wrong size.</summary>
    public static byte[]? FingerprintKeyBytes(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var buffer = new byte[key.Length];
        if (!Convert.TryFromBase64String(key.Trim(), buffer, out var written)) return null;
        return written is >= MinKeyBytes and <= MaxKeyBytes ? buffer[..written] : null;
    }
}
