namespace Patch.Management.Core.Backup;

/// <summary>
/// The backup settings an administrator controls, shared by the server (which stores and applies them)
/// and the backup console (which edits them). Flags are 0 or 1, numbers whole and within their range,
/// windows <c>HH:MM-HH:MM</c>; anything else stored reads as the default.
/// </summary>
public static class BackupAdminContract
{
    public const string Flag = "flag";
    public const string Number = "number";
    public const string Window = "window";

    /// <summary>The registry subkey below the PM Config key that holds the module's settings.</summary>
    public const string BackupSubKey = "Backup";

    public static readonly IReadOnlyList<BackupAdminConfigSpec> ConfigValues =
    [
        // The module switch sits in the Config key with the other modules' switches; off unless set to 1.
        new("BackupEnabled", Flag, 0, 0, 1, null),
        new("BackupRetentionDryRun", Flag, 0, 0, 1, BackupSubKey),
        new("BackupRetentionPaused", Flag, 0, 0, 1, BackupSubKey),
        new("CloudMaxKbps", Number, null, 64, 10_000_000, BackupSubKey),
        new("CloudDailyMb", Number, null, 1, 100_000_000, BackupSubKey),
        new("CloudMonthlyMb", Number, null, 1, 1_000_000_000, BackupSubKey),
        new("CloudWindow", Window, null, 0, 0, BackupSubKey),
        new("AllowUserExclusions", Flag, 0, 0, 1, BackupSubKey),
        new("AllowUserBackupNow", Flag, 1, 0, 1, BackupSubKey),
        new("AllowUserPauseMaxMin", Number, 0, 0, 1440, BackupSubKey),
        new("AllowUserReplace", Flag, 0, 0, 1, BackupSubKey),
    ];

    /// <summary>The spec named <paramref name="name"/>; an unknown name throws <see cref="ArgumentException"/>.</summary>
    public static BackupAdminConfigSpec ConfigSpec(string name)
    {
        foreach (var spec in ConfigValues)
        {
            if (string.Equals(spec.Name, name, StringComparison.Ordinal))
                return spec;
        }
        throw new ArgumentException("Not a backup setting: " + name, nameof(name));
    }
}

/// <summary>One administrator setting: its registry value name, kind, default and range.</summary>
public sealed class BackupAdminConfigSpec(string name, string kind, long? @default, long min, long max, string? subKey)
{
    public string Name { get; } = name;
    /// <summary><see cref="BackupAdminContract.Flag"/>, <see cref="BackupAdminContract.Number"/> or <see cref="BackupAdminContract.Window"/>.</summary>
    public string Kind { get; } = kind;
    /// <summary>What applies when nothing valid is stored; null means no limit (numbers) or no window.</summary>
    public long? Default { get; } = @default;
    public long Min { get; } = min;
    public long Max { get; } = max;
    /// <summary>Null: the value sits in the Config key itself.</summary>
    public string? SubKey { get; } = subKey;
}

/// <summary>A setting as the console shows it: what is stored, what runs, and whether a restart is pending.</summary>
public sealed class BackupAdminConfigValue
{
    public string Name { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    /// <summary>A long for flags and numbers, a string for windows, null when nothing is stored.</summary>
    public object? Stored { get; set; }
    public object? Effective { get; set; }
    public long? Default { get; set; }
    public long Min { get; set; }
    public long Max { get; set; }
    public bool RestartRequired { get; set; }
}

/// <summary>Where the administrator settings are kept (on Windows the HKLM PM Config key).</summary>
public interface IBackupConfigStore
{
    /// <summary>The stored value (an int or a string), or null when none is stored.</summary>
    object? Read(BackupAdminConfigSpec spec);

    /// <summary>Stores <paramref name="number"/>, else <paramref name="text"/>; with neither the value is removed.</summary>
    void Write(BackupAdminConfigSpec spec, long? number, string? text);
}
