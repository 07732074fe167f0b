using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Caching;
using ClientType = Guardian.EfCore.Models.ClientInfo.Type;

namespace Guardian.ConsoleApi.Tests;

using EsetClient = Guardian.EfCore.Models.Eset.Client;

/// <summary>The console's dashboard routes (Gui/*) through its own client.</summary>
[Collection(ConsoleCollection.Name)]
public sealed class GuiTests(ConsoleServer server)
{
    private readonly string _host = "PC-" + Guid.NewGuid().ToString("N")[..8];

    private async Task<ClientInfo> AddComputerAsync(string host, bool rmm = true)
    {
        var clients = server.Get<IClientInfoRepository>();
        await clients.AddorUpdateClientInfo(new ClientInfo
        {
            Hostname = host, Type = ClientType.Installed, MacAddresses = [], Os = "Windows 11", EsetRmmEnabled = rmm,
            EsetActivated = true, EsetSigdate = DateTime.UtcNow.ToString("yyyyMMdd"), EsetVersion = "31000", LastSeenDate = DateTime.UtcNow,
        });
        return await clients.GetClientInfoByHostName(host, null);
    }

    [Fact]
    public async Task SnapshotComesWithItsETagIsNotModifiedUntilItChangesAndEachChangeIsAnnounced()
    {
        server.Get<GuiSnapshotCache>().Invalidate();
        var (snapshot, etag) = await server.Client.GetSnapshotAsync(null);
        Assert.Equal("31000 (20261201)", snapshot.Engine.Installed);
        Assert.Equal("warn", snapshot.Protection.Status);
        Assert.True(snapshot.Activation.Activated);
        Assert.Equal("warn", snapshot.Overall);
        Assert.Equal($"\"{snapshot.Version}\"", etag);

        var (unchanged, sameTag) = await server.Client.GetSnapshotAsync(etag);
        Assert.Null(unchanged);
        Assert.Equal(etag, sameTag);

        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await using var events = server.Client.EventsStreamAsync(null, stop.Token).GetAsyncEnumerator(stop.Token);
        Assert.True(await events.MoveNextAsync());
        Assert.Equal(snapshot.Version, events.Current);

        await AddComputerAsync(_host);
        Assert.True(await events.MoveNextAsync());
        var (changed, newTag) = await server.Client.GetSnapshotAsync(etag);
        Assert.Equal(events.Current, changed.Version);
        Assert.NotEqual(etag, newTag);
        Assert.Equal(snapshot.Computers.Total + 1, changed.Computers.Total);
        stop.Cancel();
    }

    [Fact]
    public async Task DetectionsAndAcknowledgementsComeFromTheStoredLogs()
    {
        await AddComputerAsync(_host);
        var now = DateTime.UtcNow;
        await server.Get<IServerLogRepository>().AppendClientLogs(new EsetClient
        {
            VirusLogs = [new VirusLog { Time = "t1", TimeUtc = now.AddHours(-1), ThreatName = "Eicar", ObjectURI = "file:///C:/eicar.com", ThreatHandled = "true", LogSaveDate = now }],
            UrlLogs = [new UrlLog { Time = "t2", TimeUtc = now.AddHours(-2), ObjectURI = "http://bad.example/x", LogSaveDate = now }],
        }, _host, "127.0.0.1");
        await server.Get<IAcknowledgementRepository>().UpsertAcknowledgements([new Acknowledgement
        {
            AckId = "ack-" + _host, CreatedAtUtc = now, Actor = "soc", Comment = "known test file", LogCount = 1,
            Logs = [new AcknowledgementLog { AckId = "ack-" + _host, LogClass = "virus", Hostname = _host, Time = "t1", Name = "Eicar" }],
        }]);

        var detections = (await server.Client.GetDetectionsAsync()).Where(d => d.Computer == _host).ToList();
        Assert.Equal(["threat", "web"], detections.Select(d => d.Kind));
        Assert.Equal("Eicar", detections[0].Name);
        Assert.True(detections[0].Handled);
        Assert.Equal("known test file", detections[0].Ack.Comment);
        Assert.Equal("bad.example", detections[1].Name);
        Assert.False(detections[1].Acknowledged);
        Assert.DoesNotContain(await server.Client.GetDetectionsAsync(kind: GuiDetectionKind.Web), d => d.Kind != "web");

        var ack = Assert.Single(await server.Client.GetAcknowledgementsAsync(), a => a.AckId == "ack-" + _host);
        Assert.Equal(1, ack.MatchedCount);
    }

    [Fact]
    public async Task ComputersListTheClientsWithTheirFactsAndTakeActions()
    {
        ClientInfo client = await AddComputerAsync(_host);
        ClientInfo noRmm = await AddComputerAsync(_host + "-N", rmm: false);
        await server.Get<IClientInfoRepository>().SaveFacts(client.Id, new ComputerFacts { Manufacturer = "Acme", Macs = ["aabbccddeeff"] });

        GuiComputer row = Assert.Single(await server.Client.GetComputersAsync(), c => c.Hostname == _host);
        Assert.Equal(("ok", "client"), (row.Status, row.Role));
        Assert.Equal("warn", (await server.Client.GetComputersAsync()).Single(c => c.Hostname == noRmm.Hostname).Status);

        GuiComputerFacts facts = await server.Client.GetComputerFactsAsync(client.Id);
        Assert.Equal("Acme", facts.Manufacturer);
        Assert.Equal(["AA:BB:CC:DD:EE:FF"], facts.Macs);

        Assert.Equal(GuiActionResult.Accepted, await server.Client.PostComputerActionAsync(client.Id, GuiComputerAction.Scan));
        Assert.Equal(GuiActionResult.Accepted, await server.Client.PostComputerActionAsync(client.Id, GuiComputerAction.CollectLogs));
        Assert.Equal(GuiActionResult.NotSupported, await server.Client.PostComputerActionAsync(noRmm.Id, GuiComputerAction.Update));
        Assert.Equal(GuiActionResult.NotSupported, await server.Client.PostComputerActionAsync(client.Id, "reboot"));
        Assert.Equal(GuiActionResult.NotFound, await server.Client.PostComputerActionAsync("no-such-id", GuiComputerAction.Scan));

        SettingsClient settings = await server.Get<IServerSettingsRepository>().GetSettingsClientByHostname(_host);
        Assert.Equal([ClientActions.ClientActionsEnum.StartEsetScan], settings.ClientActions.Select(a => a.Action));
        Assert.True((await server.Get<IClientInfoRepository>().GetClientInfoById(client.Id)).LogcollectorTrigger);

        Assert.True((await server.Client.GetRmmDiagnosticsAsync()).Allowed);
    }
}
