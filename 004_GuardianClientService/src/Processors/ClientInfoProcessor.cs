using System.Net;
using System.Runtime.InteropServices;
using Guardian.Client.Service.Caching;
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Core.Enums;
using Guardian.Core.ESETTools;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.ComputerFacts;
using Guardian.Core.Helpers.Path;
using Guardian.EfCore.Models.ClientInfo;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// This computer's record for the server (system, endpoint product state), its USB devices and the
/// computer facts. The facts are collected at the first report and again after the product's
/// engine changed, and ride along until the server has them.
/// </summary>
public class ClientInfoProcessor(IEsetInformation eset, IUsbDeviceEnumerator usb, IComputerFactsHelper facts,
    IClientFactsCache factsCache, IServerWireProcessor wire, IPathHelper paths) : IClientInfoProcessor
{
    /// <summary>Set at the start and by an engine change: the next report collects the facts anew.</summary>
    private static volatile bool _factsDue = true;

    public async Task SendClientInfoToServer(CancellationToken ct = default)
    {
        factsCache.EngineChanged ??= () => _factsDue = true;
        ClientInfo info = await ReadClientInfo();
        if (_factsDue)
        {
            _factsDue = false;
            factsCache.Store(await facts.CollectAsync(ct));
        }

        ComputerFacts? pending = factsCache.PendingDelivery;
        var payload = new ClientDataPayload
        {
            ClientInfo = info,
            DeviceInfos = usb.GetConnectedUsbDevices(info.Hostname),
            Facts = pending,
        };
        if (await wire.SendAsync(paths, "clientinfo", payload, ConnectionEnum.ClientInfo, ct) && pending is not null)
        {
            factsCache.MarkDelivered(pending);
        }
    }

    public async Task SyncShutdownState(bool shutdown)
    {
        ClientInfo info = await ReadClientInfo();
        info.Shutdown = shutdown;
        await wire.SendAsync(paths, "shutdown", new ClientDataPayload { ClientInfo = info },
            shutdown ? ConnectionEnum.ClientShutdown : ConnectionEnum.ClientInfo, CancellationToken.None);
    }

    private async Task<ClientInfo> ReadClientInfo()
    {
        var application = await eset.GetApplicationInfoAsync();
        var license = await eset.GetLicenseInfoAsync();
        var engine = application?.Result?.Modules?.FirstOrDefault(m => m.Id?.Contains("engine", StringComparison.OrdinalIgnoreCase) == true);
        if (engine?.Version is { } engineVersion) factsCache.NoteEngineVersion(engineVersion);

        return new ClientInfo
        {
            Hostname = Dns.GetHostName(),
            MacAddresses = NetworkHelper.GetPhysicalMacAddresses(),
            Os = RuntimeInformation.OSDescription,
            OsVersion = Environment.OSVersion.Version.ToString(),
            OsType = Environment.Is64BitOperatingSystem ? "64-bits" : "32-bits",
            EsetRmmEnabled = application is { Error: null, Result: not null },
            EsetProduct = eset.GetInstalledComponents().FirstOrDefault(c => c.Installed)?.Name,
            EsetProductVersion = application?.Result?.Version,
            EsetVersion = engine?.Version,
            EsetSigdate = engine?.Date,
            EsetActivated = license?.Result?.HasActiveLicense() == true,
            ClientVersion = typeof(ClientInfoProcessor).Assembly.GetName().Version?.ToString(),
        };
    }
}
