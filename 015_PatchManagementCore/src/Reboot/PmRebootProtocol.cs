using System.Globalization;

namespace Patch.Management.Core.Reboot;

/// <summary>The fixed numbers and formats of the operator restart protocol.</summary>
public static class PmRebootProtocol
{
    /// <summary>A restart call not followed by a new boot within this time failed (not_rebooted).</summary>
    public static readonly TimeSpan NotRebootedAfter = TimeSpan.FromMinutes(30);

    /// <summary>The postpone lengths the tray offers, in minutes.</summary>
    public static readonly IReadOnlyList<int> PostponeSteps = [15, 30, 60, 120, 240];

    /// <summary>Bounds of a request: countdown, postpones and postponed minutes.</summary>
    public const int MaxTimerMinutes = 1440;
    public const int MaxPostpones = 10;
    public const int MaxPostponeMinutes = 1440;

    /// <summary>The protocol's time format: UTC to the second, e.g. "2026-10-01T02:00:00Z".</summary>
    public static string Time(DateTimeOffset at) =>
        at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
