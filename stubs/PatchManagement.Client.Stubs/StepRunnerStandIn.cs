// Stands in for what Windows does for a package step off Windows (011 StepProcessRunner, through
// 015 ServiceCommandHelper): programs, msiexec and stopping programs go through the real runner,
// after a program file gets the executable bit Windows does not have; the service control manager
// is <folder>/services.json, where an installed service is kept with its program and state.
using System.Text.Json;
using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Client.Processors.Service;
using Patch.Management.Core.Models;

namespace Patch.Management.Client.Stubs;

public sealed class StepRunnerStandIn(string folder) : IStepProcessRunner
{
    private readonly StepProcessRunner _runner = new();
    private readonly object _lock = new();

    public int RunMsiexec(string parameters, int? timeoutMs) => _runner.RunMsiexec(parameters, timeoutMs);

    public int RunExecutable(string path, string parameters, int? timeoutMs)
    {
        if (File.Exists(path))
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        return _runner.RunExecutable(path, parameters, timeoutMs);
    }

    public void StopExecutable(string name) => _runner.StopExecutable(name);

    public void StopAndUninstallService(string serviceName) => Change(services => services.Remove(serviceName));

    public void StartAndInstallService(string rootFolder, ServiceInfo service)
    {
        if (string.IsNullOrWhiteSpace(service?.Name) || string.IsNullOrWhiteSpace(service.FileExeName))
            throw new ArgumentException("The step names no service or no service program.");
        Change(services =>
        {
            var program = services.TryGetValue(service.Name, out var known) ? known.Program : Path.Combine(rootFolder ?? "", service.FileExeName);
            services[service.Name] = new Service(program, "Running");
        });
    }

    public sealed record Service(string Program, string State);

    private void Change(Action<Dictionary<string, Service>> change)
    {
        lock (_lock)
        {
            var file = Path.Combine(folder, "services.json");
            var services = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, Service>>(File.ReadAllText(file)) ?? []
                : [];
            change(services);
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, JsonSerializer.Serialize(services));
        }
    }
}
