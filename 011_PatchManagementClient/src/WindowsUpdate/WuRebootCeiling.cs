using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

public static class WuRebootCeiling
{
    /// <summary>Ceiling ordering: none &lt; notify &lt; prompt &lt; scheduled &lt; force_at_deadline.</summary>
    private static readonly string[] Order = { "none", "notify", "prompt", "scheduled", "force_at_deadline" };

    /// <summary>
    /// Master mode → effective StartInstall ceiling (null/unknown mode → "none").
    /// Unverified policy: anything above notify is capped at a user notification.
    /// </summary>
    public static string? Effective(string? mode) => Effective(mode, false);

    /// <summary>Ceiling only. Without SignedPolicyVerified the highest mode is "notify";
    /// verified policy keeps its full semantics (including scheduled/force_at_deadline).</summary>
    public static string? Effective(string? mode, bool signedPolicyVerified)
    {
        // A null or unlisted mode gives index -1, which maps to "none". Matching is exact and
        // case-sensitive.
        var i = Array.IndexOf(Order, mode);
        if (i < 0) return "none";
        if (signedPolicyVerified) return mode;
        // Indexes above 1 (prompt, scheduled, force_at_deadline) drop to "notify"; "none" and
        // "notify" pass through. For example, "scheduled" unverified gives "notify".
        return i > 1 ? "notify" : mode;
    }

    /// <summary>
    /// A missing assignment or reboot block counts as unverified with no mode, giving "none".
    /// </summary>
    public static string? Effective(WuAssignmentResponse? assignment) =>
        Effective(assignment?.Reboot?.Mode, assignment?.SignedPolicyVerified ?? false);
}
