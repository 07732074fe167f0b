using System.Text.RegularExpressions;

namespace Patch.Management.Core.Helpers.IPC;

/// <summary>
/// The tray's Windows Update commands on the status pipe: one line "WU_&lt;ACTION&gt;" or
/// "WU_&lt;ACTION&gt;:&lt;markerId&gt;", the marker naming what the tray showed the user. The action keeps its
/// trailing ':' when it carries a marker (as the reboot and backup commands do).
/// </summary>
public static class WuPipeCommands
{
    public const string Prefix = "WU_";
    /// <summary>Restart now for the Windows Update restart the marker names.</summary>
    public const string RebootNow = "WU_REBOOT_NOW:";
    /// <summary>Put that restart off by the policy's deferral.</summary>
    public const string Defer = "WU_DEFER:";

    private static readonly Regex Line = new(@"\AWU_[A-Z]+(?:_[A-Z]+)*(?::[A-Za-z0-9._-]{1,128})?\z",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static bool IsWuRequest(string? request) =>
        request is not null && request.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Splits a well-formed line into its action and marker (null when it carries none).</summary>
    public static bool TryParse(string? request, out string action, out string? markerId)
    {
        action = "";
        markerId = null;
        if (request is null || !Line.IsMatch(request)) return false;
        var colon = request.IndexOf(':');
        if (colon < 0)
        {
            action = request;
            return true;
        }
        action = request.Substring(0, colon + 1);
        markerId = request.Substring(colon + 1);
        return true;
    }
}
