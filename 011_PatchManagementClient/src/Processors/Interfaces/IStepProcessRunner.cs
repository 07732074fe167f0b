using Patch.Management.Core.Models;

namespace Patch.Management.Client.Processors.Interfaces;

/// <summary>What a package step starts on the machine: installers, programs and services. Runs give the exit code, -1 when the program did not start or ran past its time.</summary>
public interface IStepProcessRunner
{
    int RunMsiexec(string parameters, int? timeoutMs);

    int RunExecutable(string path, string parameters, int? timeoutMs);

    void StopExecutable(string name);

    void StopAndUninstallService(string serviceName);

    void StartAndInstallService(string rootFolder, ServiceInfo service);
}
