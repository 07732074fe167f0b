using Guardian.Client.Service.Helpers;
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Helpers;
using Serilog;
using Serilog.Events;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// Keeps the tray (Guardian.ClientSystemTray.exe beside the service) running in the signed-in
/// user's session: started when it is not running; each reason for not starting it is logged once
/// until it changes.
/// </summary>
public class ClientSystemTrayProcessor(IUserSession session, IPathHelper paths) : IClientSystemTrayProcessor
{
    public const string TrayExecutable = "Guardian.ClientSystemTray.exe";

    private static readonly RepeatedFailureLog LaunchLog = new(typeof(ClientSystemTrayProcessor));
    private readonly ILogger _logger = Log.ForContext<ClientSystemTrayProcessor>();

    public void ValidateSystemTrayProcess()
    {
        try
        {
            string tray = paths.GetResourcePath(TrayExecutable);
            if (session.IsRunning(tray))
            {
                if (!LaunchLog.Success("System tray is running again")) _logger.Debug("System tray is running.");
                return;
            }
            if (!File.Exists(tray))
            {
                LaunchLog.Failure("not-found", "System tray exe not found at {Path}; skipping launch.", tray);
                return;
            }
            if (!session.HasActiveUserSession())
            {
                LaunchLog.Failure(LogEventLevel.Information, "no-session", "System tray not started: no active user session.");
                return;
            }
            if (!session.StartProcessAsCurrentSession(tray, out string? failure))
            {
                LaunchLog.Failure("launch", "System tray launch of {Path} failed: {Failure}.", tray, failure ?? "");
                return;
            }
            if (!LaunchLog.Success("System tray launched: {TrayExe}", tray)) _logger.Information("System tray launched: {TrayExe}", tray);
        }
        catch (Exception ex)
        {
            LaunchLog.Failure("exception", "System tray check failed: {Message}", ex.Message);
        }
    }
}
