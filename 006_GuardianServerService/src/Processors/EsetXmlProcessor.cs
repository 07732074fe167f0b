using Guardian.Core.Clients.GaldaTroApiClient;
using Guardian.Core.Clients.GaldaTroApiClient.Interfaces;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Resources;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using Serilog;

namespace Guardian.Server.Service.Processors;

/// <summary>
/// Downloads the policy XML the portal holds for each registered client (the endpoint product's
/// advanced configuration and its device control policy) into the folders the clients take them
/// from (<c>EsetXml/host.xml</c>, <c>DeviceControlXml/host.xml</c>) until they acknowledge them.
/// </summary>
public sealed class EsetXmlProcessor(IServerSettingsRepository settings, IGaldaTroApiClient api, PortalCalls portal, IPathHelper paths) : IEsetXmlProcessor
{
    public const string Route = "/eset-xml";
    public const string DeviceControlRoute = "/device-control-xml";

    private static readonly ILogger Logger = Log.ForContext<EsetXmlProcessor>();
    private readonly TaskRecord _record = new(TaskEnum.SyncEsetXml, Route);

    public TaskInformation GetTaskInformation() => _record.Information;

    public Task SyncEsetXml() => _record.Run(async () =>
    {
        if (!portal.Licensed(TaskEnum.SyncEsetXml)) return false;

        foreach (SettingsClient client in await settings.GetSettingsClient())
        {
            if (string.IsNullOrWhiteSpace(client.Hostname)) continue;
            await Download(Route, client.Hostname, FolderStructure.EsetXmlFolder);
            await Download(DeviceControlRoute, client.Hostname, FolderStructure.DeviceControlXmlFolder);
        }
        return true;
    });

    private async Task Download(string route, string host, string folder)
    {
        string url = $"{route}/{Uri.EscapeDataString(host)}";
        DownloadOutcome outcome = await api.GetFileAsync(url, host + ".xml", paths.GetResourcePath(folder), useBaseUrl: true);
        switch (outcome)
        {
            case DownloadOutcome.Completed:
                PortalLink.Shared.Succeeded(Logger);
                Logger.Information("Policy {Route} for {Host} downloaded", route, host);
                break;
            case DownloadOutcome.LinkDown:
                PortalLink.Shared.Failed(Logger, url, "no answer", DateTimeOffset.UtcNow);
                throw new TransientSyncException($"The portal did not answer {url}");
            case DownloadOutcome.HttpError or DownloadOutcome.Refused:
                throw new InvalidOperationException($"The policy download {url} ended {outcome}");
        }
    }
}
