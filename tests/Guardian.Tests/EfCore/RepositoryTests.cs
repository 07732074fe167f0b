using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Models.General.News;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories;
using ClientInfoType = Guardian.EfCore.Models.ClientInfo.Type;

namespace Guardian.Tests.EfCore;

// Inside the namespace, so it wins over the namespace Guardian.Client (004).
using Client = Guardian.EfCore.Models.Eset.Client;

[Collection(DatabaseCollection.Name)]
public sealed class RepositoryTests(PostgresDatabase db)
{
    [Fact]
    public async Task NewClientTakesServerSettingsAndQueuesActionsOnce()
    {
        var repository = new ServerSettingsRepository(db.ScopeFactory);
        var server = await repository.GetSettings();
        server.UpdateSetting = UpdateSettings.Daily;
        await repository.AddorUpdateServerSettings(server);

        await repository.CreateNewClient(" Bridge-PC ");
        var client = await repository.GetSettingsClientByHostname("bridge-pc");
        Assert.Equal("Bridge-PC", client.Hostname);
        Assert.Equal(UpdateSettings.Daily, client.ClientSettings.UpdateSetting);

        await repository.QueueClientAction(client.Id!.Value, ClientActions.ClientActionsEnum.StartEsetScan);
        await repository.QueueClientAction(client.Id!.Value, ClientActions.ClientActionsEnum.StartEsetScan);
        var action = Assert.Single((await repository.GetSettingsClientByHostname("BRIDGE-PC")).ClientActions);
        Assert.False(action.Triggered);

        await repository.MarkClientActionsTriggered([action.Id!.Value]);
        Assert.True(Assert.Single((await repository.GetSettingsClientByHostname("bridge-pc")).ClientActions).Triggered);
    }

    [Fact]
    public async Task ClientInfoIsFoundByHostnameThenMacThenTrustedIp()
    {
        var repository = new ClientInfoRepository(db.ScopeFactory);
        string tag = Guid.NewGuid().ToString("N")[..6];
        await repository.AddorUpdateClientInfo(new ClientInfo { Hostname = "Deck-" + tag, MacAddresses = ["AA:" + tag], Ip = "10.1.0.1", Type = ClientInfoType.Installed });
        await repository.AddorUpdateClientInfo(new ClientInfo { Hostname = "Printer-" + tag, MacAddresses = ["BB:" + tag], Ip = "10.1.0.2", Type = ClientInfoType.Trusted });

        Assert.Equal("Deck-" + tag, (await repository.GetClientInfoByHostName("deck-" + tag, null)).Hostname);
        Assert.Equal("Deck-" + tag, (await repository.GetClientInfoByHostName("renamed-" + tag, ["AA:" + tag])).Hostname);
        Assert.Equal("Printer-" + tag, (await repository.GetClientInfoByHostName(null, ["CC:" + tag], "10.1.0.2")).Hostname);
        // Addresses move between devices, so only trusted devices are found by IP.
        Assert.Null(await repository.GetClientInfoByHostName(null, null, "10.1.0.1"));

        var deck = await repository.GetClientInfoByHostName("Deck-" + tag, null);
        var facts = new ComputerFacts { CollectedAtUtc = DateTime.UtcNow, OsCaption = "Windows 11", LastScan = new ComputerLastScanFact { Infected = 2 } };
        Assert.True(await repository.SaveFacts(deck.Id, facts));
        Assert.False(await repository.SaveFacts(deck.Id, facts));
        Assert.Equal("Windows 11", (await repository.GetFacts(deck.Id)).OsCaption);
        Assert.Equal(2, (await repository.GetFactsSummaries()).Single(s => s.ClientInfoId == deck.Id).LastScan.Infected);
    }

    [Fact]
    public async Task AcknowledgementsMatchDetectionLogsByClassHostAndTime()
    {
        var logs = new ServerLogRepository(db.ScopeFactory);
        var acks = new AcknowledgementRepository(db.ScopeFactory);
        string host = "ACK-" + Guid.NewGuid().ToString("N")[..6];
        string time = "2026-12-02 08:15:" + Random.Shared.Next(10, 59);
        await logs.AppendClientLogs(new Client
        {
            VirusLogs = [new VirusLog { Time = time, LogSaveDate = DateTime.UtcNow }, new VirusLog { Time = time + "x", LogSaveDate = DateTime.UtcNow }]
        }, host, null);

        var ack = new Acknowledgement
        {
            AckId = "ack-" + host, CreatedAtUtc = DateTime.UtcNow, Comment = "first", LogCount = 1,
            Logs = [new AcknowledgementLog { AckId = "ack-" + host, LogClass = AcknowledgementLogClass.Virus, Hostname = host.ToLowerInvariant(), Time = time }]
        };
        await acks.UpsertAcknowledgements([ack]);
        ack.Comment = "second";
        await acks.UpsertAcknowledgements([ack]);

        var summary = (await acks.GetAcknowledgementsSince(DateTime.UtcNow.AddMinutes(-5))).Single(s => s.Acknowledgement.AckId == ack.AckId);
        Assert.Equal("second", summary.Acknowledgement.Comment);
        Assert.Single(summary.Acknowledgement.Logs);
        Assert.Equal(1, summary.MatchedCount);

        var recent = await logs.GetDetectionLogsSince(DateTime.UtcNow.AddMinutes(-5), DetectionLogSelection.All, 1000);
        var byLog = await acks.GetAcknowledgementsForLogs(recent);
        var acknowledged = recent.VirusLogs.Where(l => byLog.Virus.ContainsKey(l.Id!.Value) && byLog.Virus[l.Id!.Value].AckId == ack.AckId).ToList();
        Assert.Equal(time, Assert.Single(acknowledged).Time);
        Assert.True((await acks.CountAcknowledgedDetectionLogsSince(DateTime.UtcNow.AddMinutes(-5))).Virus >= 1);

        Assert.True(await acks.DeleteAcknowledgementsOlderThan(DateTime.UtcNow.AddMinutes(1)) >= 1);
        Assert.DoesNotContain(await acks.GetAcknowledgementsSince(DateTime.MinValue), s => s.Acknowledgement.AckId == ack.AckId);
    }

    [Fact]
    public async Task NewsIsStoredOnceAndReadStateKept()
    {
        var repository = new GeneralRepository(db.ScopeFactory);
        var date = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        string subject = "Phishing wave " + Guid.NewGuid();
        await repository.AddOrUpdateNews(new News { Subject = subject, Message = "Beware", NewsDate = date });
        await repository.MarkExistingNewsItemAsRead();
        await repository.AddOrUpdateNews(new News { Subject = subject, Message = "Beware", NewsDate = date });

        var stored = (await repository.GetNewsData()).Where(n => n.Subject == subject).ToList();
        Assert.True(Assert.Single(stored).IsRead);
        Assert.Equal(0, await repository.GetUnreadNewsCount());
    }
}
