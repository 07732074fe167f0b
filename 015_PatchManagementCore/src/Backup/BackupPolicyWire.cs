namespace Patch.Management.Core.Backup;

/// <summary>
/// GET policy (with the etag the device holds; 304 when unchanged): the backup policy the server sets for
/// the device. The device fills every value left out with its own default and keeps within its own limits.
/// </summary>
public sealed class BackupPolicyResponse
{
    public string? Etag { get; set; }
    public BackupPolicy? Policy { get; set; }
}

public sealed class BackupPolicy
{
    /// <summary>What to back up: known folders of every person on the device and fixed folders.</summary>
    public List<BackupPolicyRoot>? Roots { get; set; }
    /// <summary>Name globs; a file is taken when it matches one include and no exclude.</summary>
    public List<string>? Include { get; set; }
    public List<string>? Exclude { get; set; }
    public long? MaxFileBytes { get; set; }
    public bool? SkipCloudPlaceholders { get; set; }
    public int? IntervalS { get; set; }
    public int? ReconcileS { get; set; }
    /// <summary>When LAN transfers may run; none means always.</summary>
    public List<BackupLanWindow>? Windows { get; set; }
    public int? RunMaxMin { get; set; }
    public int? LanCapKbps { get; set; }
    public long? RunBudgetBytes { get; set; }
    public bool? AllowUserBackupNow { get; set; }
    public bool? AllowUserExclusions { get; set; }
    public int? AllowUserPauseMaxMin { get; set; }
    /// <summary><c>copy</c> and/or <c>replace</c>.</summary>
    public List<string>? RestoreModes { get; set; }
    public int? DeletedKeepDays { get; set; }
}

/// <summary>One root of the policy: a known folder (<c>documents</c>, <c>desktop</c>, <c>pictures</c>,
/// <c>downloads</c>) of each person, or a fixed folder of the machine.</summary>
public sealed class BackupPolicyRoot
{
    /// <summary><c>known_folder</c> or <c>fixed</c>.</summary>
    public string? Kind { get; set; }
    public string? Folder { get; set; }
    public string? Path { get; set; }
    /// <summary>The name the root is shown under.</summary>
    public string? Hint { get; set; }
}

/// <summary>A weekly LAN transfer window in UTC: ISO days (1 Monday … 7 Sunday) and <c>HH:MM</c> times;
/// equal times cover the whole day, an end before the start runs past midnight.</summary>
public sealed class BackupLanWindow
{
    public List<int>? Days { get; set; }
    public string? Start { get; set; }
    public string? End { get; set; }
}
