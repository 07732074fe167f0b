/*
 * Holds the shapes that policy derivation fills in. BackupRootCandidate records one root's key,
 * kind, owner, path and state, and whether that root's hive was not loaded. BackupEffectivePolicy
 * carries the settings for one pass. Any property not set in an initializer keeps the default
 * shown here, for example a one-hour interval, a daily reconcile and a 120-minute run limit.
 */
namespace Patch.Management.Client.Backup.Engine;

using System.IO;
using System.Text.Json;
using Patch.Management.Core.Backup;

/// <summary>
/// One backup-root candidate with its resolved state.
/// </summary>
public sealed record BackupRootCandidate(
    string RootKey,
    string Kind,
    string PolicyHint,
    string? OwnerSid,
    string Path,
    string State,
    bool HiveNotLoaded = false);

/// <summary>
/// What actually runs for one pass, with defaults filled.
/// </summary>
public sealed class BackupEffectivePolicy
{
    public IReadOnlyList<BackupRootCandidate> Roots { get; init; } = Array.Empty<BackupRootCandidate>();

    /// <summary>
    /// The include list defaults to the single pattern "*".
    /// </summary>
    public IReadOnlyList<string> Include { get; init; } = ["*"];

    public IReadOnlyList<string> Exclude { get; init; } = Array.Empty<string>();

    public long MaxFileBytes { get; init; } = 2_147_483_648L;   // 2 GiB

    public bool SkipCloudPlaceholders { get; init; } = true;

    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(3600);

    public TimeSpan Reconcile { get; init; } = TimeSpan.FromHours(24);

    /// <summary>
    /// With the default empty list, BackupLanWindows.IsOpen always returns true.
    /// </summary>
    public IReadOnlyList<BackupLanWindow> Windows { get; init; } = Array.Empty<BackupLanWindow>();

    public TimeSpan RunMax { get; init; } = TimeSpan.FromMinutes(120);

    /// <summary>
    /// This defaults to 0 unless an initializer sets it; the same holds for the other properties
    /// without a default.
    /// </summary>
    public int LanCapKbps { get; init; }

    public long RunBudgetBytes { get; init; }

    public bool AllowUserBackupNow { get; init; } = true;

    public bool AllowUserExclusions { get; init; }

    public int AllowUserPauseMaxMin { get; init; }

    public IReadOnlyList<string> RestoreModes { get; init; } = Array.Empty<string>();

    public int? DeletedKeepDays { get; init; }

    public int RefusedRoots { get; init; }
}
