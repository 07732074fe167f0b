using System.Net;
using System.Net.Sockets;
using System.Text;
using Guardian.Core.Clients.GaldaTroApiClient.Interfaces;
using Guardian.Core.Discovery;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Caching;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Mapping;
using Guardian.Server.Service.Models.Dashboard;
using Guardian.Server.Service.Models.Gui;
using Guardian.Server.Service.Processors.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ClientType = Guardian.EfCore.Models.ClientInfo.Type;

namespace Guardian.Server.Service.Controllers;

/// <summary>Console start-up routes (admin pipe only): version, portal login, header and tray notices.</summary>
[ApiController]
[AdminPipeOnly]
[Route("[controller]/[action]")]
public class StartupGuiController(
    IGaldaTroApiClient portal,
    IWritableOptions<CredentialOptions> credentials,
    IClientInfoRepository clients,
    IServerSettingsRepository settings,
    GuiSnapshotCache snapshots,
    IEsetUpdateProcessor updates,
    IConfiguration config) : ControllerBase
{
    [HttpGet]
    public string GetVersion() => Program.Version;

    /// <summary>The portal's answer to the stored login, as its status code.</summary>
    [HttpGet]
    public async Task<IActionResult> CheckCredentials() => Portal(await portal.LoginAsync());

    /// <summary>Logs in to the portal with a new login; a success stores it with the licence the portal gives.</summary>
    [HttpPost]
    public async Task<IActionResult> Login(string username, string password, bool enableIgnoreProxy)
        => Portal(await portal.LoginAsync(username, password, enableIgnoreProxy));

    /// <summary>
    /// The portal's status; an unreachable portal (503 from the portal client) is a 502, since the
    /// console reads a 503 as this server still starting.
    /// </summary>
    private StatusCodeResult Portal(HttpStatusCode status)
        => StatusCode(status == HttpStatusCode.ServiceUnavailable ? StatusCodes.Status502BadGateway : (int)status);

    [HttpGet]
    public CredentialsData GetCredentials()
    {
        CredentialOptions stored = credentials.Value ?? new CredentialOptions();
        return new CredentialsData
        {
            VesselName = stored.VesselName,
            Username = stored.Username,
            Password = stored.Password,
            ExpireDate = stored.ExpireDate,
            LicenseType = stored.LicenseType,
            UtmSubscription = stored.UtmSubscription,
            AntiVirusUpdateEmailSettings = stored.AntiVirusUpdateEmailSettings,
            EnableIgnoreProxy = stored.AntiVirusUpdateEmailSettings?.IdentificationSettings?.DownloadCredentials?.EnableIgnoreProxy == true,
        };
    }

    [HttpGet]
    public HeaderData GetHeaderData() => new()
    {
        VesselName = credentials.Value?.VesselName,
        ComputerName = Environment.MachineName,
        InstallType = "Server",
    };

    /// <summary>
    /// The tray's notices: the endpoint product, its licence, old engines, unknown devices on board
    /// and a weekly update set that waits for the console's allowance (20 MB or more).
    /// </summary>
    [HttpGet]
    public async Task<MessageBalloonData> GetMessageBalloonData(CancellationToken cancellationToken)
    {
        GuiEndpointState endpoint = await snapshots.GetEndpointAsync(cancellationToken);
        var updateSetting = (await settings.GetSettings()).UpdateSetting;
        DateTime now = DateTime.UtcNow;
        List<ClientInfo> installed = await clients.GetClientInfosByType(ClientType.Installed);
        List<ClientInfo> rogue = await clients.GetClientInfosByType(ClientType.Rogue);
        return new MessageBalloonData
        {
            IsEsetInstalled = endpoint.ProtectionInstalled,
            RmmDisabled = !endpoint.RmmEnabled,
            ShowNoLicenseMessage = endpoint.LicenseFileMissing,
            NodeOutOfDate = installed.Any(c => GuiComputerStatus.EngineOutOfDate(c, updateSetting, now)),
            RogueNodesPresent = rogue.Any(c => !c.Trusted && !c.Suppressed && !c.Hidden),
            NewUpdates = updates.DownloadHeldBack
                ? $"An update of {updates.GetDownloadState().TotalDownloadSize / 1048576.0:0.0} MB waits for your permission to download." : null,
        };
    }

    /// <summary>
    /// The Guardian servers on this network, this one included: each address that answers within
    /// two seconds the discovery probe, sent as the client service sends it (a broadcast on the
    /// discovery port, or to Server:DiscoveryProbeAddress), and to this server's own address where
    /// it listens on one address only.
    /// </summary>
    [HttpGet]
    public async Task<List<ServerDetails>> GetMultipleServerInstalledDetails()
    {
        using UdpClient udp = new(0) { EnableBroadcast = true };
        byte[] probe = Encoding.ASCII.GetBytes(UdpDiscoveryResponder.Probe);
        string[] targets = [config.GetValue("Server:Address", "0.0.0.0")!, config.GetValue("Server:DiscoveryProbeAddress", "255.255.255.255")!];
        foreach (string target in targets.Where(address => address != "0.0.0.0").Distinct())
        {
            try
            {
                await udp.SendAsync(probe, new IPEndPoint(IPAddress.Parse(target), config.GetValue("Server:DiscoveryPort", UdpDiscoveryProtocol.ProbePort)));
            }
            catch (SocketException)
            {
                // No route to it: nobody there answers.
            }
        }

        HashSet<string> found = [];
        using CancellationTokenSource window = new(TimeSpan.FromSeconds(2));
        while (!window.IsCancellationRequested)
        {
            try
            {
                UdpReceiveResult answer = await udp.ReceiveAsync(window.Token);
                if (UdpDiscoveryProtocol.ResponseMatchesProduct(answer.Buffer, answer.Buffer.Length))
                    found.Add(answer.RemoteEndPoint.Address.ToString());
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException)
            {
                // The window ended, or a probe was refused (ICMP), which ends no wait for the others.
            }
        }
        return [.. found.Select(address => new ServerDetails { IpAddress = address })];
    }
}
