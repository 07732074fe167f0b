using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;

namespace Patch.Management.Server.Backup.Admin;

/// <summary>Restarts the PM service by starting its own binary with a switch.
/// <para>
/// Not by stopping the service and starting it: the stop is the thing being asked for, and a server that
/// performs its own restart synchronously would stop the service while the request that asked for it is
/// still being answered. The child waits a moment first, then stops and starts — so the reply goes out
/// before the service disappears.
/// </para></summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsServiceRestarter : IBackupServiceRestarter
{
    public bool Schedule(TimeSpan delay, out string? error)
    {
        error = null;
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
        {
            error = "the server executable was not found";
            return false;
        }

        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory
        };
        info.ArgumentList.Add(BackupServiceRestartCommand.Switch);
        // Clamped to 0..60000 so the value always parses on the child's side, whose Delay accepts
        // exactly that range; a 90-second request becomes 60000.
        info.ArgumentList.Add(((int)Math.Clamp(delay.TotalMilliseconds, 0, 60_000))
            .ToString(CultureInfo.InvariantCulture));
        try
        {
            // Only the start is awaited; the child's exit code is never seen here, so true means
            // launched, not restarted.
            using var child = Process.Start(info);
            return child is not null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            error = e.Message;
            return false;
        }
    }
}

/// <summary>The child the restarter above starts: it waits, then stops the service and starts it again.</summary>
public static class BackupServiceRestartCommand
{
    public const string Switch = "--backup-restart-service";

    private static readonly TimeSpan StateWait = TimeSpan.FromMinutes(2);

    public static bool Requested(string[] args)
        => args is not null && Array.Exists(args, a => a.Equals(Switch, StringComparison.OrdinalIgnoreCase));

    /// <summary>How long the child waits before acting: the value after the switch in milliseconds,
    /// up to a minute, or two seconds when it is missing or out of range.</summary>
    internal static TimeSpan Delay(string[] args)
    {
        var at = Array.FindIndex(args, a => a.Equals(Switch, StringComparison.OrdinalIgnoreCase));
        // NumberStyles.None rejects signs and whitespace, so "-5" or " 100" fall back to two
        // seconds.
        return at >= 0 && at + 1 < args.Length
               && int.TryParse(args[at + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var ms)
               && ms is >= 0 and <= 60_000
            ? TimeSpan.FromMilliseconds(ms)
            : TimeSpan.FromSeconds(2);
    }

    /// <summary>Administrator or SYSTEM — what controlling the service needs.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static int RunOnWindows(string[] args)
    {
        // Checked before sleeping, so an unprivileged run exits at once with 5 instead of waiting.
        using (var who = System.Security.Principal.WindowsIdentity.GetCurrent())
        {
            if (!who.IsSystem
                && !new System.Security.Principal.WindowsPrincipal(who).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                return 5; // access denied
        }

        // This wait is what lets the server's reply go out before the stop.
        System.Threading.Thread.Sleep(Delay(args));
        try
        {
            using var service = new ServiceController("AlbetroPatchManagementServer");
            // The service may already be stopped — a run against a host mid-shutdown, or the second of
            // two restarts that race. Stopping a stopped service throws.
            if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
                service.Stop();
            // Also covers StopPending and an already stopped service; times out after two minutes
            // and exits with 3.
            service.WaitForStatus(ServiceControllerStatus.Stopped, StateWait);
            // Start is only reached once Stopped is confirmed, since starting a stopping service
            // throws.
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, StateWait);
            return 0;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception
                                       or System.ServiceProcess.TimeoutException)
        {
            Console.Error.WriteLine("The PM server service restart failed: " + e.Message);
            return 3;
        }
    }
}
