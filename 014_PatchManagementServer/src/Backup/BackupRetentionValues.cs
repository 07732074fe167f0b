namespace Patch.Management.Server.Backup;

/// <summary>
/// Resolved retention values for one <see cref="BackupStore"/> call. Bundled record instead
/// of three optional <see cref="int"/> parameters so call sites cannot accidentally cross
/// over revisions/days/deleted-days.
/// </summary>
/// <remarks>
/// <see cref="Defaults"/> holds the field defaults; <see cref="Clamped"/> enforces a lower
/// bound (3 / 7 / 14).
/// </remarks>
public sealed record BackupRetentionValues(int KeepRevisions, int KeepDays, int DeletedKeepDays)
{
    /// <summary>
    /// Every default already sits above the Clamped minimums, so clamping the defaults leaves them
    /// unchanged.
    /// </summary>
    public static readonly BackupRetentionValues Defaults = new(KeepRevisions: 10, KeepDays: 30, DeletedKeepDays: 90);

    /// <summary>
    /// Apply the per-value minimums: revisions ≥ 3, days ≥ 7, deleted ≥ 14.
    /// </summary>
    public BackupRetentionValues Clamped() => new(
        KeepRevisions: Math.Max(KeepRevisions, 3),
        KeepDays: Math.Max(KeepDays, 7),
        DeletedKeepDays: Math.Max(DeletedKeepDays, 14));

    /// <summary>True when at least one value is lower than the matching <paramref name="other"/> value.</summary>
    public bool LowerThan(BackupRetentionValues other)
        => KeepRevisions < other.KeepRevisions
            || KeepDays < other.KeepDays
            || DeletedKeepDays < other.DeletedKeepDays;
}
