using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Core.Helpers;
using Patch.Management.Core.Models;

namespace Patch.Management.Client.Processors.Service;

/// <summary>
/// Production <see cref="IStepProcessRunner"/> backed by the synchronous process/service helpers.
/// </summary>
public class StepProcessRunner : IStepProcessRunner
{
    /// <inheritdoc />
    public int RunMsiexec(string parameters, int? timeoutMs) =>
        ServiceCommandHelper.StartMsiProcessWithParamsAsAdminWithExitCode(parameters, timeoutMs: timeoutMs);

    /// <inheritdoc />
    public int RunExecutable(string path, string parameters, int? timeoutMs) =>
        ServiceCommandHelper.StartExeProcessWithParamsAsAdminWithExitCode(path, parameters, timeoutMs: timeoutMs);

    /// <inheritdoc />
    public void StopExecutable(string name) => ServiceCommandHelper.StopExeProcess(name);

    /// <inheritdoc />
    public void StopAndUninstallService(string serviceName) =>
        ServiceCommandHelper.StopAndUninstallService(serviceName);

    /// <inheritdoc />
    public void StartAndInstallService(string rootFolder, ServiceInfo service) =>
        ServiceCommandHelper.StartAndinstallService(rootFolder, service);
}
