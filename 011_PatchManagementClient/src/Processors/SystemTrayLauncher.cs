/*
 * Keeps the configured system tray executable running in the active user's session. Validate is
 * the repeated check and LaunchAtServiceStart the one at startup. Both resolve the path, then stop
 * early if the tray is running, the file is missing or no session is active, before calling the
 * launch delegate. Each reason for not starting goes to a RepeatedFailureLog under its own cause
 * key, and a later success reports the recovery. The internal constructor lets the session check,
 * launch, process lookup and file check be swapped for delegates.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Patch.Management.Core.Helpers;
using Patch.Management.Core.Helpers.Logging;
using Patch.Management.Core.Models;

namespace Patch.Management.Client.Processors;

public sealed class SystemTrayLauncher
{
    // Stable keys for the repeated-failure log, one per distinct cause of not starting the tray.
    internal const string NoSettingCause = "no-setting";
    internal const string NoSessionCause = "no-session";
    internal const string NotFoundCause = "not-found";
    internal const string ExceptionCause = "exception";

    /// <summary>
    /// Each failing launch step gets its own key; e.g. a failure whose Step is "x" is keyed
    /// "launch-x", and a null failure or step gives "launch-unknown".
    /// </summary>
    internal static string LaunchCause(LaunchFailure? failure) => $"launch-{failure?.Step ?? "unknown"}";

    private readonly IOptions<AppSettings> _appSettings;
    private readonly ILogger<SystemTrayLauncher> _logger;
    private readonly RepeatedFailureLog _launchLog;
    private readonly Func<bool> _hasActiveUserSession;
    private readonly LaunchFunc _launch;

    /// <summary>
    /// Returns whether the process started, with details of the failing step when it did not.
    /// </summary>
    internal delegate bool LaunchFunc(string path, out LaunchFailure? failure);
    private readonly Func<string, bool> _isRunning;
    private readonly Func<string, bool> _exists;

    public SystemTrayLauncher(IOptions<AppSettings> appSettings, ILogger<SystemTrayLauncher> logger, TimeProvider time)
        : this(appSettings, logger, time, ServiceCommandHelper.HasActiveUserSession, ServiceCommandHelper.StartProcessAsCurrentSession, IsRunning, File.Exists)
    {
    }

    internal SystemTrayLauncher(
        IOptions<AppSettings> appSettings,
        ILogger<SystemTrayLauncher> logger,
        TimeProvider time,
        Func<bool> hasActiveUserSession,
        LaunchFunc launch,
        Func<string, bool> isRunning,
        Func<string, bool> exists)
    {
        _appSettings = appSettings;
        _logger = logger;
        _launchLog = new RepeatedFailureLog(logger, time);
        _hasActiveUserSession = hasActiveUserSession;
        _launch = launch;
        _isRunning = isRunning;
        _exists = exists;
    }

    public void Validate()
    {
        try
        {
            var trayPath = TrayPath();
            if (trayPath is null)
            {
                _launchLog.Failure(LogLevel.Information, NoSettingCause, "System tray not started: the ClientSystemTrayExe setting is empty.");
                return;
            }

            if (_isRunning(trayPath))
            {
                // When Success has no recovery to report (returns false), the steady running state
                // is logged only at Debug.
                if (!_launchLog.Success("System tray is running again"))
                    _logger.LogDebug("System tray is running.");
                return;
            }

            if (!_exists(trayPath))
            {
                _launchLog.Failure(NotFoundCause, "System tray exe not found at {Path}; skipping launch.", trayPath);
                return;
            }

            // The file check comes before the session check, so a missing exe is reported even
            // with nobody logged on.
            if (!_hasActiveUserSession())
            {
                _launchLog.Failure(LogLevel.Information, NoSessionCause, "System tray not started: no active user session (nobody logged on, or the RDP session is disconnected).");
                return;
            }

            // A failed launch while one is already failing is a symptom of the same condition.
            if (_launchLog.IsFailing)
                _logger.LogDebug("System tray not running, starting {Path}.", trayPath);
            else
                _logger.LogInformation("System tray not running, starting {Path}.", trayPath);

            Launch(trayPath);
        }
        catch (Exception ex)
        {
            // Any exception from settings, process lookup or launch is recorded under one cause
            // instead of propagating.
            _launchLog.Failure(ExceptionCause, "System tray check failed: {Message}", ex.Message);
        }
    }

    public void LaunchAtServiceStart()
    {
        try
        {
            var trayPath = TrayPath();
            // At startup, a missing setting or a running tray is only a debug note, not a tracked
            // failure as in Validate.
            if (trayPath is null)
            {
                _logger.LogDebug("No ClientSystemTrayExe configured; skipping tray launch");
                return;
            }
            if (_isRunning(trayPath))
            {
                _logger.LogDebug("System tray already running; skipping launch");
                return;
            }
            if (!_exists(trayPath))
            {
                _launchLog.Failure(NotFoundCause, "System tray exe not found at {Path}; skipping launch.", trayPath);
                return;
            }
            if (!_hasActiveUserSession())
            {
                _launchLog.Failure(LogLevel.Information, NoSessionCause, "No active user session at service start; the system tray starts when a user logs on.");
                return;
            }
            Launch(trayPath);
        }
        catch (Exception ex)
        {
            _launchLog.Failure(ExceptionCause, "System tray launch at service start failed: {Message}", ex.Message);
        }
    }

    private void Launch(string trayPath)
    {
        if (!_launch(trayPath, out var failure))
        {
            _launchLog.Failure(LaunchCause(failure), "System tray launch of {Path} failed: {Failure}.", trayPath, failure?.ToString());
            return;
        }

        // After a run of failures, Success logs the recovery itself; otherwise the launch is
        // logged here at Information.
        if (!_launchLog.Success("System tray launched: {TrayExe}", trayPath))
            _logger.LogInformation("System tray launched: {TrayExe}", trayPath);
    }

    private string? TrayPath()
    {
        var configured = _appSettings.Value?.ClientSettings?.ClientSystemTrayExe;
        if (string.IsNullOrWhiteSpace(configured)) return null;
        // Relative paths resolve against the entry assembly's directory; with no entry assembly
        // location, the relative path is returned as configured.
        if (Path.IsPathRooted(configured)) return configured;

        var appDir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
        return Path.Combine(appDir ?? "", configured);
    }

    private static bool IsRunning(string trayPath)
    {
        // Matches by process name only (file name without extension), so any process with that
        // name counts. The returned Process objects are disposed because only their count is used.
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(trayPath));
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }
}
