using System.Text.RegularExpressions;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>The value rules of <see cref="WuHostEvent"/> members: what leaves the host is a code, never free text.</summary>
public static class WuEventRules
{
    /// <summary>The longest policy etag an event carries.</summary>
    public const int MaxEtagLength = 128;

    /// <summary>What a reason that is not a code is reported as.</summary>
    public const string OtherReason = "other";

    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);
    private static readonly Regex Kb = new(@"\AKB[0-9]{4,8}\z", RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex Reason = new(@"\A[a-z][a-z0-9_]{0,47}\z", RegexOptions.CultureInvariant, RegexTimeout);

    /// <summary>True for "KB" and 4 to 8 digits.</summary>
    public static bool IsKb(string? kb) => kb is not null && Kb.IsMatch(kb);

    /// <summary>The etag, or empty when there is none or it is too long to be one.</summary>
    public static string EtagOrEmpty(string? etag) =>
        string.IsNullOrWhiteSpace(etag) || etag.Trim().Length > MaxEtagLength ? string.Empty : etag.Trim();

    /// <summary>A reason code as is; anything else becomes <see cref="OtherReason"/>.</summary>
    public static string MaskReason(string? reason) => reason is not null && Reason.IsMatch(reason) ? reason : OtherReason;
}
