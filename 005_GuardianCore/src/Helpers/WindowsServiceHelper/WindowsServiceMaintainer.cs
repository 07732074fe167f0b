using System.Diagnostics;
using System.ServiceProcess;

namespace Guardian.Core.Helpers.WindowsServiceHelper;

/// <summary>
/// Installs, removes, starts and stops one Windows service by name, for the service executables'
/// command-line flags. Registration goes through sc.exe; state changes wait up to
/// <see cref="Timeout"/>.
/// </summary>
public static class WindowsServiceMaintainer
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public static ServiceState Status(string serviceName)
    {
        if (!OperatingSystem.IsWindows()) return ServiceState.None;
        using var controller = Find(serviceName);
        if (controller == null) return ServiceState.None;
        return controller.Status switch
        {
            ServiceControllerStatus.Running => ServiceState.Run,
            ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending => ServiceState.Starting,
            ServiceControllerStatus.StopPending or ServiceControllerStatus.PausePending => ServiceState.Stopping,
            ServiceControllerStatus.Paused => ServiceState.Pause,
            _ => ServiceState.Stop,
        };
    }

    public static void Start(string serviceName)
    {
        using var controller = Find(serviceName);
        if (controller == null)
        {
            Console.WriteLine($"{ConsoleHelper.layoutBody}Service {serviceName} is not installed.");
            return;
        }
        if (controller.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending) return;
        controller.Start();
        controller.WaitForStatus(ServiceControllerStatus.Running, Timeout);
    }

    public static void Stop(string serviceName)
    {
        using var controller = Find(serviceName);
        if (controller == null || controller.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending) return;
        controller.Stop();
        controller.WaitForStatus(ServiceControllerStatus.Stopped, Timeout);
    }

    public static void Restart(string serviceName)
    {
        Stop(serviceName);
        Start(serviceName);
    }

    /// <summary>
    /// Registers the service to start automatically. A relative executable path is taken from the
    /// folder of the running program.
    /// </summary>
    public static void Install(string serviceName, string serviceDescription, string serviceExecutable)
    {
        var executable = System.IO.Path.GetFullPath(serviceExecutable, AppContext.BaseDirectory);
        RunSc($"create \"{serviceName}\" binPath= \"\\\"{executable}\\\"\" start= auto DisplayName= \"{serviceName}\"");
        if (!string.IsNullOrEmpty(serviceDescription))
        {
            RunSc($"description \"{serviceName}\" \"{serviceDescription}\"");
        }
    }

    public static void Uninstall(string serviceName)
    {
        Stop(serviceName);
        RunSc($"delete \"{serviceName}\"");
        // The service control manager removes the entry once its last handle closes.
        var deadline = DateTime.UtcNow + Timeout;
        while (Status(serviceName) != ServiceState.None && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(250);
        }
    }

    public static void Reinstall(string serviceName, string serviceDescription, string serviceExecutable)
    {
        Uninstall(serviceName);
        Install(serviceName, serviceDescription, serviceExecutable);
    }

    /// <summary>The state as text, "Not installed" when no such service is registered.</summary>
    public static string StatusChecker(string serviceName)
    {
        if (!OperatingSystem.IsWindows()) return "Not installed";
        using var controller = Find(serviceName);
        return controller == null ? "Not installed" : controller.Status.ToString();
    }

    /// <summary>Prints the service's names, state and start type.</summary>
    public static void StatusCheckSummary(string serviceName)
    {
        using var controller = OperatingSystem.IsWindows() ? Find(serviceName) : null;
        if (controller == null)
        {
            Console.WriteLine($"{ConsoleHelper.layoutBody}Service {serviceName} is not installed.");
            return;
        }
        Console.WriteLine($"{ConsoleHelper.layoutBody}Name:         {controller.ServiceName}");
        Console.WriteLine($"{ConsoleHelper.layoutBody}Display name: {controller.DisplayName}");
        Console.WriteLine($"{ConsoleHelper.layoutBody}Status:       {controller.Status}");
        Console.WriteLine($"{ConsoleHelper.layoutBody}Start type:   {controller.StartType}");
    }

    /// <summary>
    /// The name the service control manager knows the service by (a display name resolves to it),
    /// or the given name when no such service is registered.
    /// </summary>
    public static string ServiceControllerSetup(string serviceName)
    {
        using var controller = OperatingSystem.IsWindows() ? Find(serviceName) : null;
        return controller?.ServiceName ?? serviceName;
    }

    private static ServiceController? Find(string serviceName)
    {
        var controller = new ServiceController(serviceName);
        try
        {
            // Reading the status throws when no such service is registered.
            _ = controller.Status;
            return controller;
        }
        catch (InvalidOperationException)
        {
            controller.Dispose();
            return null;
        }
    }

    private static void RunSc(string arguments)
    {
        var startInfo = new ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            Console.WriteLine($"{ConsoleHelper.layoutNote}sc {arguments.Split(' ')[0]} failed ({process.ExitCode}): {output.Trim()}");
        }
    }
}
