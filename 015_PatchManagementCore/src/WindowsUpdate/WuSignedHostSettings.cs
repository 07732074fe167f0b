namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// One host's settings as the signed envelope gives them: the first host group whose patterns match
/// the host, and the envelope's defaults for what the group leaves open.
/// </summary>
public sealed class WuSignedHostSettings
{
    /// <summary>office, crew, server, ot_nav or unclassified.</summary>
    public string HostClass { get; init; } = "unclassified";
    public string? WuMode { get; init; }
    public string? InstallMode { get; init; }
    public string? Ring { get; init; }
    public bool InteractiveCommands { get; init; }
    public bool AllowUserReboot { get; init; }
    public bool UnattendedRebootOk { get; init; }
    /// <summary>A fresh object on every resolve, so a caller may weaken it.</summary>
    public WuAssignmentReboot Reboot { get; init; } = new();

    /// <summary>
    /// The settings of <paramref name="host"/> (a normalized name, or null). A host no class reaches
    /// is unclassified, except the host that runs the PM server, which is a server.
    /// </summary>
    public static WuSignedHostSettings Resolve(WuPolicyEnvelope envelope, string? host, bool pmServer)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var group = host is null ? null : envelope.HostGroups.FirstOrDefault(g => g.Matches(host));
        var defaults = envelope.Defaults;
        var reboot = group?.Reboot;
        var fallback = defaults.Reboot;
        return new WuSignedHostSettings
        {
            HostClass = group?.HostClass ?? defaults.HostClass ?? (pmServer ? "server" : "unclassified"),
            WuMode = group?.WuMode ?? defaults.WuMode,
            InstallMode = group?.InstallMode ?? defaults.InstallMode,
            Ring = group?.Ring ?? defaults.Ring,
            InteractiveCommands = group?.InteractiveCommands ?? defaults.InteractiveCommands ?? false,
            AllowUserReboot = group?.AllowUserReboot ?? defaults.AllowUserReboot ?? false,
            UnattendedRebootOk = group?.UnattendedRebootOk ?? defaults.UnattendedRebootOk ?? false,
            Reboot = new WuAssignmentReboot
            {
                Mode = reboot?.Mode ?? fallback?.Mode,
                MaxDeferrals = reboot?.MaxDeferrals ?? fallback?.MaxDeferrals,
                DeferHours = reboot?.DeferHours ?? fallback?.DeferHours,
                DeadlineHoursAfterInstall = reboot?.DeadlineHoursAfterInstall ?? fallback?.DeadlineHoursAfterInstall,
                WarnMinutes = reboot?.WarnMinutes ?? fallback?.WarnMinutes,
            },
        };
    }
}
