using System.Net;
using Guardian.Client.Service.Helpers;
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Client.Service.Processors.Services;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Resources;
using Guardian.Core.Secrets;
using Serilog.Events;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// Installs the endpoint product's management agent from the package in the EsetProtect folder,
/// with the install_config.ini the server hands out for this client, when the agent is missing or
/// older than the package (or when the console asks for it). One setup at a time; none while
/// another install runs.
/// </summary>
public class ClientEsetProtectProcessor(IAgentMsi agentMsi, IServerApiClient api, IServerEndpointStore endpoints, IPathHelper paths)
    : IClientEsetProtectProcessor
{
    public const string ConfigFileName = "install_config.ini";

    private static readonly SemaphoreSlim Running = new(1, 1);
    private static readonly RepeatedFailureLog Failures = new(typeof(ClientEsetProtectProcessor));

    public async Task<bool> RunEsetProtectSetup(bool forceRun = false)
    {
        if (!Running.Wait(0)) return false;
        try
        {
            string folder = paths.GetResourcePath(FolderStructure.EsetProtectFolder);
            string[] packages = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.msi").Order().ToArray() : [];
            if (packages.Length == 0) return false;
            string package = packages[0];

            if (agentMsi.PendingInstall().IsPending || agentMsi.FindRunningInstall(packages).IsPending) return false;

            string? upgradeCode = agentMsi.GetUpgradeCode(package);
            Version? installed = upgradeCode is null ? null : agentMsi.GetInstalledVersion(upgradeCode);
            if (!forceRun && installed is not null && installed >= agentMsi.GetProductVersion(package)) return false;

            string serverIp = endpoints.GetServerIp();
            if (string.IsNullOrEmpty(serverIp)) return false;
            string config = await api.GetEsetProtectConfigAsync(serverIp, Dns.GetHostName());
            if (string.IsNullOrWhiteSpace(config))
            {
                Failures.Failure(LogEventLevel.Information, "no-config", "The server has no management agent configuration for this client yet");
                return false;
            }
            await File.WriteAllTextAsync(Path.Combine(folder, ConfigFileName), config);

            string logs = paths.GetResourcePath(FolderStructure.LogsFolder);
            Directory.CreateDirectory(logs);
            int? exitCode = agentMsi.Install(package, Path.Combine(logs, "agent-install.log"));
            if (exitCode != 0)
            {
                Failures.Failure("install", "The management agent install of {Package} ended with exit code {Code}", package, exitCode?.ToString() ?? "none");
                return false;
            }
            if (!Failures.Success("The management agent {Package} is installed", package))
                Serilog.Log.ForContext<ClientEsetProtectProcessor>().Information("The management agent {Package} is installed", package);
            return true;
        }
        catch (Exception ex)
        {
            Failures.Failure("exception", "The management agent setup failed: {Message}", ex.Message);
            return false;
        }
        finally
        {
            Running.Release();
        }
    }
}
