using Patch.Management.Core.Timing;

namespace Patch.Management.Core.Backup;

/// <summary>Whether the server runs the backup module, and its cloud replication.</summary>
public interface IBackupFeature
{
    bool Enabled { get; }
    bool CloudEnabled { get; }
}

/// <summary>
/// The administrator settings the backup store runs with. They are read once, when the server starts
/// (<see cref="Load"/>), so a value written later shows as stored but takes effect only after a restart.
/// </summary>
public sealed class BackupStoreSettings
{
    /// <summary>The largest file a device may upload: 16 GiB, the most a restore accepts.</summary>
    public const long DefaultMaxFileBytes = 16L * 1024 * 1024 * 1024;

    public long MaxFileBytes { get; init; } = DefaultMaxFileBytes;
    public bool RetentionDryRun { get; init; }
    public bool RetentionPaused { get; init; }
    public int? CloudMaxKbps { get; init; }
    public int? CloudDailyMb { get; init; }
    public int? CloudMonthlyMb { get; init; }
    /// <summary><c>HH:MM-HH:MM</c> in the server's local time, or null for no window.</summary>
    public string? CloudWindow { get; init; }
    public bool AllowUserExclusions { get; init; }
    public bool AllowUserBackupNow { get; init; } = true;
    public int AllowUserPauseMaxMin { get; init; }
    public bool AllowUserReplace { get; init; }

    /// <summary>
    /// The settings from <paramref name="store"/>: a flag is on when a non-zero number is stored, a number
    /// counts only within its range and a window only when it parses; anything else keeps the default.
    /// </summary>
    public static BackupStoreSettings Load(IBackupConfigStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        bool Flag(string name)
        {
            var spec = BackupAdminContract.ConfigSpec(name);
            return (store.Read(spec) is int n ? n : spec.Default) is { } v && v != 0;
        }
        int? Number(string name)
        {
            var spec = BackupAdminContract.ConfigSpec(name);
            return (int?)(store.Read(spec) is int n && n >= spec.Min && n <= spec.Max ? n : spec.Default);
        }
        string? Window(string name)
            => store.Read(BackupAdminContract.ConfigSpec(name)) is string w && TransferWindow.TryParseRange(w, out _, out _)
                ? w.Trim() : null;

        return new BackupStoreSettings
        {
            RetentionDryRun = Flag("BackupRetentionDryRun"),
            RetentionPaused = Flag("BackupRetentionPaused"),
            CloudMaxKbps = Number("CloudMaxKbps"),
            CloudDailyMb = Number("CloudDailyMb"),
            CloudMonthlyMb = Number("CloudMonthlyMb"),
            CloudWindow = Window("CloudWindow"),
            AllowUserExclusions = Flag("AllowUserExclusions"),
            AllowUserBackupNow = Flag("AllowUserBackupNow"),
            AllowUserPauseMaxMin = Number("AllowUserPauseMaxMin") ?? 0,
            AllowUserReplace = Flag("AllowUserReplace"),
        };
    }
}
