namespace Patch.Management.BackupConsole.States;

// Colors of words read the same way as everywhere else.
public enum Tone
{
    Neutral,
    Ok,
    /// <summary>
    /// For partial results and observations not yet confirmed.
    /// </summary>
    Warn,   // partial, observation pending
    Error,  // failure
    Info,
    Accent
}


// Where the Backup pages live.
public enum AdminPage
{
    // Run indicator: lifecycle line, last run times, hold count.
    Overview,
    // Per-device list with protection state.
    Devices,
    // One device: versions and controls.
    Device,
    // Hold administration.
    Holds,
    // Store: total size, per-device usage, retention state.
    Store,
    // Cloud connection: link state and schedule.
    Cloud,
    // Audit log.
    Audit,
    // Organization settings of the Backup module.
    Settings
}
