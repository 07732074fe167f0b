// Stands in for the Windows service manager where there is none (Mono on Linux): a service reads as
// Running while a process of its executable runs, else Stopped. Built only into the net48 tray, where
// 005's ServiceCommandHelper (namespace Guardian.Core.Helpers) binds `ServiceController` to this class
// before the framework's; on Windows this hands on to the real System.ServiceProcess.ServiceController.
using System.ServiceProcess;

namespace Guardian.Core.Helpers
{
    internal sealed class ServiceController : IDisposable
    {
        // What the service manager holds for each service it knows: the executable it starts.
        private static readonly Dictionary<string, string> Executables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["GaldaTroEndpointClient"] = "Guardian.Client.Service",
        };

        private readonly string _serviceName;

        public ServiceController(string serviceName) => _serviceName = serviceName;

        public ServiceControllerStatus Status
        {
            get
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using var controller = new System.ServiceProcess.ServiceController(_serviceName);
                    return controller.Status;
                }

                // The service manager's answer for a name it does not hold.
                if (!Executables.TryGetValue(_serviceName, out var executable))
                    throw new InvalidOperationException($"Service {_serviceName} was not found on computer '.'.");

                return IsRunning(executable) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        // A process runs the executable when its program, or the first argument of a host that
        // starts it (dotnet, mono), is that file, with or without .dll/.exe.
        private static bool IsRunning(string executable)
        {
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                string[] args;
                try
                {
                    args = System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "cmdline")).Split('\0');
                }
                catch (Exception)
                {
                    continue; // not a process, or one that has just exited
                }

                foreach (var arg in args.Take(2))
                {
                    var name = arg.Substring(arg.LastIndexOf('/') + 1);
                    if (string.Equals(name, executable, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, executable + ".dll", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, executable + ".exe", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        public void Dispose() { }
    }
}
