using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Patch.Management.Core.Models;

namespace Patch.Management.Core.Helpers;

/// <summary>
/// Runs package steps: installers and programs (waiting for their exit code), Windows services, and
/// the tray program in the logged-on user's session. The service runs as SYSTEM, so programs it
/// starts already run with administrator rights.
/// </summary>
public static partial class ServiceCommandHelper
{
    private static readonly TimeSpan ServiceWait = TimeSpan.FromSeconds(60);

    /// <summary>Runs msiexec with the parameters; -1 when it did not start or ran past the timeout.</summary>
    public static int StartMsiProcessWithParamsAsAdminWithExitCode(string parameters, int? timeoutMs = null) =>
        Run(System.IO.Path.Combine(Environment.SystemDirectory, "msiexec.exe"), parameters, timeoutMs);

    /// <summary>Runs the program with the parameters; -1 when it did not start or ran past the timeout.</summary>
    public static int StartExeProcessWithParamsAsAdminWithExitCode(string path, string parameters, int? timeoutMs = null) =>
        Run(path, parameters, timeoutMs);

    /// <summary>Ends every process of that program name (with or without ".exe").</summary>
    public static void StopExeProcess(string name)
    {
        foreach (var process in Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(name)))
        {
            using (process)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit((int)ServiceWait.TotalMilliseconds);
                }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // The process ended on its own, or cannot be ended by anyone.
                }
            }
        }
    }

    /// <summary>Stops the service and removes it; a service that is not installed is left alone.</summary>
    [SupportedOSPlatform("windows")]
    public static void StopAndUninstallService(string serviceName)
    {
        if (!Installed(serviceName)) return;
        using (var controller = new ServiceController(serviceName))
        {
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                if (controller.Status != ServiceControllerStatus.StopPending) controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, ServiceWait);
            }
        }
        Sc($"delete \"{serviceName}\"");
    }

    /// <summary>
    /// Installs the service from its program in <paramref name="rootFolder"/> (starting with Windows)
    /// unless it is installed, then starts it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void StartAndinstallService(string rootFolder, ServiceInfo service)
    {
        if (string.IsNullOrWhiteSpace(service?.Name) || string.IsNullOrWhiteSpace(service.FileExeName))
            throw new ArgumentException("The step names no service or no service program.");
        if (!Installed(service.Name))
        {
            var program = System.IO.Path.Combine(rootFolder ?? "", service.FileExeName);
            Sc($"create \"{service.Name}\" binPath= \"\\\"{program}\\\"\" start= auto");
        }
        using var controller = new ServiceController(service.Name);
        if (controller.Status is ServiceControllerStatus.Running) return;
        if (controller.Status is not ServiceControllerStatus.StartPending) controller.Start();
        controller.WaitForStatus(ServiceControllerStatus.Running, ServiceWait);
    }

    [SupportedOSPlatform("windows")]
    private static bool Installed(string serviceName)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            _ = controller.Status;
            return true;
        }
        catch (InvalidOperationException)
        {
            // The service control manager knows no service of that name.
            return false;
        }
    }

    private static void Sc(string arguments)
    {
        var code = Run(System.IO.Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments, (int)ServiceWait.TotalMilliseconds);
        if (code != 0) throw new InvalidOperationException($"sc {arguments} ended with {code}");
    }

    private static int Run(string path, string? parameters, int? timeoutMs)
    {
        var info = new ProcessStartInfo(path, parameters ?? "")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        var folder = System.IO.Path.IsPathRooted(path) ? System.IO.Path.GetDirectoryName(path) : null;
        if (!string.IsNullOrEmpty(folder)) info.WorkingDirectory = folder;
        try
        {
            using var process = Process.Start(info);
            if (process is null) return -1;
            if (process.WaitForExit(timeoutMs ?? Timeout.Infinite)) return process.ExitCode;
            // Past its time: the step fails, and what it started is not left running.
            try { process.Kill(entireProcessTree: true); }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            return -1;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or System.IO.IOException)
        {
            return -1;
        }
    }
}
