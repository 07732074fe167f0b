using System;
using System.Collections.Generic;
using System.Linq;

using Patch.Management.Core.Backup;
using Patch.Management.Core.Timing;

namespace Patch.Management.Server.Backup.Admin;

/// <summary>Reads and writes the backup settings an administrator controls.
/// <para>
/// Two values for each on purpose. What is written is not always what shapes the current run —
/// some settings are applied only when the server restarts, so the stored value and the one in
/// effect can differ until it does.
/// </para></summary>
public sealed class BackupAdminConfig
{
    private readonly IBackupConfigStore _store;
    private readonly IBackupFeature _feature;
    private readonly BackupStoreSettings _settings;

    public BackupAdminConfig(IBackupConfigStore store, IBackupFeature feature, BackupStoreSettings settings)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _feature = feature ?? throw new ArgumentNullException(nameof(feature));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// One store read per contract entry; RestartRequired repeats all of them on each access.
    /// </summary>
    public IReadOnlyList<BackupAdminConfigValue> Values() => BackupAdminContract.ConfigValues.Select(Value).ToList();

    /// <summary>True when any stored value is still waiting on a restart to take effect.</summary>
    public bool RestartRequired => Values().Any(v => v.RestartRequired);

    /// <paramref name="number"/> for a boolean or a number, <paramref name="text"/> for a time window.
    public BackupAdminConfigValue Write(BackupAdminConfigSpec spec, long? number, string? text)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Write goes straight to the store; the returned value re-reads it, so its RestartRequired
        // reflects the new stored value against what is running.
        _store.Write(spec, number, text);
        return Value(spec);
    }

    /// <summary>
    /// Reads the store once, so Stored and RestartRequired describe the same read.
    /// </summary>
    private BackupAdminConfigValue Value(BackupAdminConfigSpec spec)
    {
        var stored = Stored(spec);
        var effective = Effective(spec.Name);
        return new BackupAdminConfigValue
        {
            Name = spec.Name,
            Kind = spec.Kind,
            Stored = stored,
            Effective = effective,
            Default = spec.Default,
            Min = spec.Min,
            Max = spec.Max,
            RestartRequired = !Equals(Interpret(spec, stored), effective)
        };
    }

    /// <summary>
    /// Registry DWords come back as int and are widened to long so they compare equal to the long
    /// values from Effective; any other kind is reported as its string form.
    /// </summary>
    private object? Stored(BackupAdminConfigSpec spec) => _store.Read(spec) switch
    {
        null => null,
        int i => (long)i,
        string s => s,
        var other => other.ToString()
    };

    /// <summary>What the stored value means, for comparison with <see cref="Effective"/> — in the same
    /// shape it is reported in. They are compared rather than reported side by side because that
    /// comparison IS the restart-required column: a value that agrees with what is running needed no
    /// restart to take; one that differs is waiting on one. Reporting two values instead would
    /// leave a client to invent the marker, and every client would invent it differently.</summary>
    private static object? Interpret(BackupAdminConfigSpec spec, object? stored) => spec.Kind switch
    {
        "flag" when spec.Name == "BackupEnabled" => stored is long v && v == 1 ? (long?)1 : 0,
        "flag" => stored is long f ? (long?)(f != 0 ? 1 : 0) : spec.Default,
        "window" => stored is string w && TransferWindow.TryParseRange(w, out _, out _) ? w.Trim() : null,
        _ => stored is long n && n >= spec.Min && n <= spec.Max ? n : spec.Default
    };

    /// <summary>
    /// Unknown names yield null, so a spec without a case here reports restart-required whenever
    /// its stored value interprets to anything but null.
    /// </summary>
    private object? Effective(string name) => name switch
    {
        "BackupEnabled" => _feature.Enabled ? 1L : 0,
        "BackupRetentionDryRun" => _settings.RetentionDryRun ? 1L : 0,
        "BackupRetentionPaused" => _settings.RetentionPaused ? 1L : 0,
        "CloudMaxKbps" => _settings.CloudMaxKbps is { } kbps ? (long?)kbps : null,
        "CloudDailyMb" => _settings.CloudDailyMb is { } daily ? (long?)daily : null,
        "CloudMonthlyMb" => _settings.CloudMonthlyMb is { } monthly ? (long?)monthly : null,
        "CloudWindow" => _settings.CloudWindow,
        "AllowUserExclusions" => _settings.AllowUserExclusions ? 1L : 0,
        "AllowUserBackupNow" => _settings.AllowUserBackupNow ? 1L : 0,
        "AllowUserPauseMaxMin" => (long)_settings.AllowUserPauseMaxMin,
        "AllowUserReplace" => _settings.AllowUserReplace ? 1L : 0,
        _ => null
    };
}
