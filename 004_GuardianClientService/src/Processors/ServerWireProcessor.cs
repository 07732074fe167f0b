using System.Text;
using System.Net;
using System.Net.Sockets;
using Guardian.Client.Service.Helpers;
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Client.Service.Processors.Services;
using Guardian.Core.Discovery;
using Guardian.Core.Enums;
using Guardian.Core.Helpers.File;
using Guardian.Core.Secrets;
using Serilog;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// Every server round-trip goes through HTTP. The dispatch table here picks
/// the right endpoint from ConnectionEnum; each branch is one HTTP call with
/// the right payload.
///
/// If the server IP/hostname isn't known yet, we kick off UDP discovery first
/// so the loop never silently does nothing.
/// </summary>
public class ServerWireProcessor : IServerWireProcessor
{
    private readonly ILogger _logger;
    private readonly IServerPayloadApplier _payloadApplier;
    private readonly IFileHelper _fileHelper;
    private readonly IClientEsetProtectProcessor _esetProtectProcessor;
    private readonly IServerEndpointStore _endpointStore;
    private readonly IServerApiClient _serverApiClient;

    public ServerWireProcessor(
        IServerPayloadApplier payloadApplier,
        IFileHelper fileHelper,
        IClientEsetProtectProcessor esetProtectProcessor,
        IServerEndpointStore endpointStore,
        IServerApiClient serverApiClient)
    {
        _logger = Log.ForContext(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
        _payloadApplier = payloadApplier;
        _fileHelper = fileHelper;
        _esetProtectProcessor = esetProtectProcessor;
        _endpointStore = endpointStore;
        _serverApiClient = serverApiClient;
        // Set to the real UDP search here; tests replace it through the internal setter, and both
        // resolving and probing call through it.
        Discover = DiscoverByUdpAsync;
    }

    public async Task<bool> DispatchAsync(string file, ConnectionEnum connection, CancellationToken ct = default)
    {
        // Checked before resolving, because resolving can run a UDP search that blocks for ten
        // seconds or more.
        ct.ThrowIfCancellationRequested();
        DateTimeOffset started = DateTimeOffset.UtcNow;

        // Empty only when there is no stored address, no NetworkIP and no broadcast answer. A
        // found address is already stored, and ESET setup has run, by the time this returns.
        string serverIp = await ResolveServerIpAsync();
        if (string.IsNullOrEmpty(serverIp))
        {
            if (!ServerLink.Shared.IsStopping)
            {
                ServerLink.Shared.Failed(_logger, connection.ToString(), null, "no server address is known and discovery found none", DateTimeOffset.UtcNow);
            }
            return false;
        }

        string? hostname = GetHostname();
        // An empty file name or a missing file gives an empty payload. For SyncLogcollector that
        // switches the branch from uploading to asking for a trigger; the other uploads send an
        // empty body.
        string payload = file != "" && _fileHelper.Exists(file)
            ? _fileHelper.ReadAllText(file)
            : "";

        try
        {
            switch (connection)
            {
                case ConnectionEnum.EsetLogs:
                    await _serverApiClient.UploadEsetLogsAsync(serverIp, hostname, payload, ct);
                    break;
                case ConnectionEnum.ClientInfo:
                    await _serverApiClient.UploadClientInfoAsync(serverIp, hostname, payload, ct);
                    break;
                case ConnectionEnum.ClientShutdown:
                    await _serverApiClient.UploadShutdownAsync(serverIp, hostname, payload, ct);
                    break;
                case ConnectionEnum.SyncResearchFile:
                    await _serverApiClient.UploadResearchAsync(serverIp, hostname, payload, ct);
                    break;
                case ConnectionEnum.SyncApplicationLogs:
                    // Only the file name travels, in the X-FileName header; the local directory
                    // stays on the client.
                    await _serverApiClient.UploadApplicationLogAsync(serverIp, hostname, Path.GetFileName(file), payload, ct);
                    break;
                case ConnectionEnum.SyncSettings:
                {
                    // Round-trip: ask the server, then apply what came back
                    // locally.
                    string settingsJson = await _serverApiClient.GetSettingsForClientAsync(serverIp, hostname, ct);
                    // A failed GET throws before anything is applied. A 204 reply reaches the
                    // applier as an empty string.
                    await _payloadApplier.ApplySettingsFromJsonAsync(settingsJson, ct);
                    break;
                }
                case ConnectionEnum.SyncEsetUpdates:
                {
                    string manifestJson = await _serverApiClient.PostEsetUpdateManifestAsync(serverIp, hostname, payload, ct);
                    await _payloadApplier.ApplyEsetUpdateManifestAsync(serverIp, manifestJson, ct);
                    break;
                }
                case ConnectionEnum.SyncEsetLicenses:
                {
                    string manifestJson = await _serverApiClient.GetLicenseFilesAsync(serverIp, hostname, ct);
                    await _payloadApplier.ApplyLicenseManifestAsync(serverIp, manifestJson, ct);
                    break;
                }
                case ConnectionEnum.SyncEsetSettingsXml:
                {
                    string xml = await _serverApiClient.GetPendingEsetXmlAsync(serverIp, hostname, ct);
                    // Empty, including a 204 reply, means nothing is pending and nothing is
                    // acknowledged. The acknowledgement follows a successful apply only: if
                    // applying throws, none goes out and the next sync asks for the pending XML
                    // again.
                    if (!string.IsNullOrEmpty(xml))
                    {
                        await _payloadApplier.ApplyPendingEsetXmlAsync(xml, ct);
                        await _serverApiClient.AcknowledgeEsetXmlAsync(serverIp, hostname, ct);
                    }
                    break;
                }
                case ConnectionEnum.SyncDeviceControlXml:
                {
                    string xml = await _serverApiClient.GetPendingDeviceControlXmlAsync(serverIp, hostname, ct);
                    if (!string.IsNullOrEmpty(xml))
                    {
                        await _payloadApplier.ApplyPendingDeviceControlXmlAsync(xml, ct);
                        await _serverApiClient.AcknowledgeDeviceControlXmlAsync(serverIp, hostname, ct);
                    }
                    break;
                }
                case ConnectionEnum.SyncLogcollector:
                {
                    // Empty payload: ask for the trigger. Otherwise the
                    // payload is a collected file to upload.
                    if (string.IsNullOrEmpty(payload))
                    {
                        string triggerJson = await _serverApiClient.GetLogcollectorTriggerAsync(serverIp, hostname, ct);
                        await _payloadApplier.ApplyLogcollectorTriggerAsync(triggerJson, ct);
                    }
                    else
                    {
                        string name = file != "" ? Path.GetFileName(file) : "";
                        await _serverApiClient.UploadLogcollectorAsync(serverIp, hostname, name, payload, ct);
                    }
                    break;
                }
            }
            // Any ConnectionEnum value without a case also lands here and counts as success
            // without an HTTP call.
            ServerLink.Shared.Succeeded(_logger);
            return true;
        }
        catch (Exception ex) when (connection == ConnectionEnum.ClientShutdown
            && (SystemShutdown.HasStarted || ServerLink.IsUnreachable(ex, ct) || ServerLink.IsOwnCancellation(ex, ct)))
        {
            // This filter comes first. A shutdown report lost to an unreachable server, to ct or
            // to a shutdown under way returns here, before any failure is recorded, the server is
            // probed or the address is dropped.
            _logger.Information("Shutdown report not delivered: {Message}", ex.Message);
            return false;
        }
        catch (Exception ex) when (ServerLink.IsOwnCancellation(ex, ct))
        {
            // Cancellation through ct is not a server failure: no failure is recorded and the
            // stored address stays.
            _logger.Debug("{Connection} cancelled: {Message}", connection, ex.Message);
            return false;
        }
        catch (Exception ex) when (ServerLink.IsUnreachable(ex, ct))
        {
            ServerLink.Shared.FailedCall(_logger, connection.ToString(), serverIp, ex, started);

            // The server we reach by its configured IP isn't answering: maybe
            // it moved. The UDP search answers only for a live server with
            // Guardian's tag, so its answer at another address settles it —
            // the configured IP is dropped and the next call discovers anew.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The long-outage check runs only when no move was found; a move has already replaced
            // the stored address.
            if (!await ProbeForMovedServerAsync(serverIp, now))
            {
                ForgetAfterLongOutage(serverIp, now);
            }
            return false;
        }
        catch (Exception ex)
        {
            // Reached by 5xx and 4xx replies, failed applies and the missing-address guard. Only a
            // 4xx clears the address: 404 clears it, while 503 and a failed apply keep it.
            _logger.Error("Wire dispatch failed for {Connection}: {Message}", connection, ex.Message);

            // A rejection (the server answered 4xx) means the address in use
            // is not a usable Guardian server; the stored one is dropped so
            // the next call searches for the server again instead of getting
            // the same rejection for every connection until a restart.
            if (ShouldForgetServer(ex))
            {
                _endpointStore.SetServerIp("");
            }
            return false;
        }
    }

    /// <summary>
    /// Searches for the server. Settable so tests stand in for a search that
    /// would otherwise send a UDP broadcast.
    /// </summary>
    internal Func<Task<string>> Discover { get; set; }

    /// <summary>
    /// The server this client talks to is unreachable. Before the configured
    /// address is given up on, the server is searched for: one that still
    /// stands at another address is used from now on — its next move is found
    /// the same way, without waiting for an address refresh that may never
    /// come. While no server answers anywhere, nothing changes and the normal
    /// retry runs.
    /// </summary>
    internal async Task<bool> ProbeForMovedServerAsync(string serverIp, DateTimeOffset now)
    {
        if (!string.IsNullOrEmpty(_endpointStore.GetNetworkIp()))
        {
            // A configured server address is authoritative.
            return false;
        }
        if (!ServerLink.Shared.TakeProbeTurn(now))
        {
            // A probe goes out at most every ProbeInterval
            // (ServerLink.TakeProbeTurn covers the reasoning).
            return false;
        }

        // DiscoverByUdpAsync runs synchronously, so the calling thread waits through the whole
        // broadcast before this await completes.
        string found = await Discover();
        if (string.IsNullOrEmpty(found) || string.Equals(found, serverIp, StringComparison.OrdinalIgnoreCase))
        {
            // Nobody answers, or the answer comes from the same address that
            // just failed — not a move.
            return false;
        }

        if (!string.Equals(_endpointStore.GetServerIp(), serverIp, StringComparison.OrdinalIgnoreCase))
        {
            // Another thread brought the client back to a working address
            // while the search ran; that address stays.
            return false;
        }

        _logger.Information(
            "The Guardian server at {Server} cannot be reached, and a server of this product answered discovery at {Found}; the client uses {Found} from now on",
            serverIp, found, found);
        // ESET setup runs again for the new address, as ResolveServerIpAsync does whenever it
        // hands out an address.
        _endpointStore.SetServerIp(found);
        await _esetProtectProcessor.RunEsetProtectSetup(false);
        return true;
    }

    /// <summary>
    /// A server gone for ForgetPinAfter is not being searched for any more:
    /// without anyone using the client, nothing else clears its address. The
    /// next call that asks for a server looks for one anew, preferring an
    /// address announced by the server itself.
    /// </summary>
    internal void ForgetAfterLongOutage(string serverIp, DateTimeOffset now)
    {
        // A shorter outage keeps the address; the probe and the normal retry cover it.
        if (!(ServerLink.Shared.DownFor(now) >= ServerLink.ForgetPinAfter))
        {
            return;
        }
        if (!string.Equals(_endpointStore.GetServerIp(), serverIp, StringComparison.OrdinalIgnoreCase))
        {
            // Answered again in the meantime; that address stays.
            return;
        }

        _logger.Information(
            "The Guardian server at {Server} has been unreachable for over {Minutes} minutes; looking for it again",
            serverIp, (int)ServerLink.ForgetPinAfter.TotalMinutes);
        // An empty ServerIP sends the next ResolveServerIpAsync to NetworkIP and then to the
        // broadcast.
        _endpointStore.SetServerIp("");
    }

    /// <summary>
    /// True when the server did receive the request and refused it: it is not
    /// a Guardian server for this product or a controller the client does not
    /// know. Quiet failures — server down, network down, cancellation — say
    /// nothing about whether the address still points to a usable server.
    /// </summary>
    internal static bool ShouldForgetServer(Exception ex)
        => ex is HttpRequestException { StatusCode: >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError };

    /// <summary>
    /// Priority: explicit ServerIP in secrets → NetworkIP → try UDP
    /// discovery. Returns an empty string if nothing works.
    /// </summary>
    private async Task<string> ResolveServerIpAsync()
    {
        // ESET setup runs on every resolve that yields an address, so on every dispatch, not only
        // when the address changes.
        string serverIp = _endpointStore.GetServerIp();
        if (!string.IsNullOrEmpty(serverIp))
        {
            // Endpoint's known — let the ESET setup run too.
            await _esetProtectProcessor.RunEsetProtectSetup(false);
            return serverIp;
        }

        string networkIp = _endpointStore.GetNetworkIp();
        if (!string.IsNullOrEmpty(networkIp))
        {
            // Stored as ServerIP so later calls take the first branch. Once that is cleared, the
            // next call copies it back from NetworkIP.
            _endpointStore.SetServerIp(networkIp);
            await _esetProtectProcessor.RunEsetProtectSetup(false);
            return networkIp;
        }

        // Only reached with neither address set. A found address is stored, so later calls skip
        // the broadcast until something clears it.
        string discovered = await Discover();
        if (string.IsNullOrEmpty(discovered))
        {
            return "";
        }

        _endpointStore.SetServerIp(discovered);
        await _esetProtectProcessor.RunEsetProtectSetup(false);
        return discovered;
    }

    /// <summary>
    /// Broadcasts to 255.255.255.255:8015 and waits for a server of this
    /// product to respond; its address is the server's IP.
    /// </summary>
    private Task<string> DiscoverByUdpAsync()
    {
        try
        {
            using var client = new UdpClient { EnableBroadcast = true };
            // A Receive with no reply throws a SocketException after 10 s, and the catch below
            // turns that into an empty result.
            client.Client.ReceiveTimeout = 10000;
            client.Client.SendTimeout = 10000;

            _logger.Write(ServerLink.Shared.Quiet(Serilog.Events.LogEventLevel.Information), "Sending UDP broadcast for server discovery");
            byte[] message = Encoding.ASCII.GetBytes("Client data");
            client.Send(message, message.Length, new IPEndPoint(IPAddress.Broadcast, UdpDiscoveryProtocol.ProbePort));

            // The deadline is checked only between receives. A foreign reply at 9.9 s followed by
            // silence ends the search at about 19.9 s.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                var ep = new IPEndPoint(IPAddress.Any, 0);
                // Receive fills ep with the sender. That address, not anything in the reply,
                // becomes the server IP.
                byte[] data = client.Receive(ref ep);
                if (UdpDiscoveryProtocol.ResponseMatchesProduct(data, data?.Length ?? 0))
                {
                    _logger.Information("Discovered server endpoint: {EndPoint}", ep);
                    return Task.FromResult(ep.Address.ToString());
                }
                // Someone else's product on port 8015 — keep waiting for ours.
                _logger.Warning("Ignoring UDP response from {EndPoint}: not our product tag", ep);
            }

            _logger.Write(ServerLink.Shared.Quiet(Serilog.Events.LogEventLevel.Warning), "UDP discovery timed out without a matching-product response");
            return Task.FromResult("");
        }
        catch (Exception ex)
        {
            _logger.Write(ServerLink.Shared.Quiet(Serilog.Events.LogEventLevel.Warning), "UDP discovery failed: {Message}", ex.Message);
            return Task.FromResult("");
        }
    }

    private static string GetHostname()
    {
        // Falls back to COMPUTERNAME, then to an empty string, which goes out as an empty
        // X-Hostname header.
        string hostname = Dns.GetHostName();
        if (string.IsNullOrEmpty(hostname))
        {
            hostname = Environment.GetEnvironmentVariable("COMPUTERNAME");
        }
        return hostname ?? "";
    }
}
