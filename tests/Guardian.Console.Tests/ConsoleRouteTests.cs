using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Dashboard;
using Guardian.Clients.GuardianServerService.Models.EmailUpdates;
using Guardian.Clients.GuardianServerService.Models.Logs;
using Guardian.Clients.GuardianServerService.Values;
using Guardian.Core.Helpers.Path;
using CredentialOptions = Guardian.Core.Options.CredentialOptions;
using LicenseTypeEnum = Guardian.Core.Options.LicenseTypeEnum;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Services;
using Guardian.Core.Resources;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Models.General.Awareness;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Modals.RangesToScan.Models;
using Guardian.Models.Settings;
using Guardian.Tests.EfCore;
using Guardian.Tests.Server;
using Npgsql;
using ClientType = Guardian.EfCore.Models.ClientInfo.Type;
using ConsoleCredentials = Guardian.Clients.GuardianServerService.Models.Tools.CredentialOptions;
using ConsoleLicense = Guardian.Clients.GuardianServerService.Models.Tools.LicenseTypeEnum;

namespace Guardian.ConsoleApi.Tests;

using EsetClient = Guardian.EfCore.Models.Eset.Client;

/// <summary>The console's other route groups through its own client, one test per group.</summary>
[Collection(ConsoleCollection.Name)]
public sealed class ConsoleRouteTests(ConsoleServer server)
{
    private readonly string _host = "PC-" + Guid.NewGuid().ToString("N")[..8];
    private ServerServiceClient Client => server.Client;

    [Fact]
    public async Task StartupRoutesReadTheStoredLicenceAndTheEndpointProduct()
    {
        server.Get<IWritableOptions<CredentialOptions>>().Update(o => { o.VesselName = "MV Testing"; o.LicenseType = LicenseTypeEnum.Full; });

        Assert.StartsWith(typeof(Guardian.Server.Service.Program).Assembly.GetName().Version!.ToString(3), await Client.GetServiceVersionAsync());
        Assert.Equal("MV Testing", (await Client.Get<HeaderData>("StartupGui/GetHeaderData")).VesselName);
        Assert.Equal(ConsoleLicense.Full, (await Client.Get<ConsoleCredentials>(Route.GetUri(Route.CredentialOptions))).LicenseType);
        MessageBalloonData notices = await Client.Get<MessageBalloonData>("StartupGui/GetMessageBalloonData");
        Assert.Equal((true, false, false), (notices.IsEsetInstalled, notices.RmmDisabled, notices.ShowNoLicenseMessage));
        Assert.Single(await Client.Get<List<ServerDetails>>("StartupGui/GetMultipleServerInstalledDetails"));

        // No stored login: the portal is not asked; a new login that cannot reach the portal is no success.
        Assert.Equal(HttpStatusCode.Unauthorized, await Client.CheckPortalSignInAsync());
        using var login = await Client.Request(HttpMethod.Post, "StartupGui/Login?username=crew&password=secret&enableIgnoreProxy=false");
        Assert.False(login.IsSuccessStatusCode);
        Assert.Null(server.Get<IWritableOptions<CredentialOptions>>().Value.Username);
    }

    [Fact]
    public async Task InsightLogsAndLogCollectionComeFromTheStoredLogsAndClients()
    {
        await server.Get<IClientInfoRepository>().AddorUpdateClientInfo(new ClientInfo { Hostname = _host, Type = ClientType.Installed, MacAddresses = [] });
        await server.Get<IServerLogRepository>().AppendClientLogs(new EsetClient
        {
            VirusLogs = [new VirusLog { Time = "t1", ThreatName = "Eicar", LogSaveDate = DateTime.UtcNow }],
        }, _host, "127.0.0.1");

        var insight = Assert.Single(await Client.GetInsightLogsAsync(), i => i.ClientName == _host);
        Assert.Equal(1, insight.VirusLogsCount);
        Assert.Equal("Eicar", Assert.Single(await Client.GetInsightThreatsAsync(insight.ClientId)).ThreatName);

        Assert.True(await Client.TriggerLogCollectionAsync(_host));
        Assert.True((await server.Get<IClientInfoRepository>().GetClientInfoByHostName(_host, null)).LogcollectorTrigger);
        Assert.False(await Client.TriggerLogCollectionAsync("NO-SUCH-HOST"));

        string logs = server.Get<IPathHelper>().GetResourcePath(FolderStructure.LogsFolder);
        Directory.CreateDirectory(Path.Combine(logs, _host));
        File.WriteAllText(Path.Combine(logs, _host, "client.log"), "line");
        var clientLog = Assert.Single(await Client.Get<List<ClientLog>>("ApplicationLog/GetAllClientLogs"), c => c.ClientName == _host);
        Assert.EndsWith("client.log", Assert.Single(clientLog.Logs).LogLocation);
        Assert.Contains(await Client.Get<List<LogInformation>>("ApplicationLog/GetAllServerLogs"), l => Path.GetFileName(l.LogLocation).StartsWith("server-"));
    }

    [Fact]
    public async Task NetworkDiscoveryListsEditsAndKeepsTheCustomRanges()
    {
        var clients = server.Get<IClientInfoRepository>();
        await clients.AddorUpdateClientInfo(new ClientInfo { Hostname = _host, Type = ClientType.Rogue, Ip = "127.9.8.7", MacAddresses = ["AA:BB:CC:00:11:22"] });
        await clients.AddorUpdateClientInfo(new ClientInfo { Hostname = _host + "-C", Type = ClientType.Installed, Ip = "127.7.7.20", MacAddresses = [] });

        await Client.SaveCustomRangesAsync([new IpRange { IpAddress = "127.1.2.0/24" }, new IpRange { IpAddress = "127.1.3.4" }]);
        await Client.SaveCustomRangesAsync([new IpRange { IpAddress = "127.1.2.0/24" }]);
        Assert.Equal(["127.1.2.0/24"], (await Client.GetCustomRangesAsync()).Select(r => r.IpAddress));
        Assert.Contains(await Client.GetFoundRangesAsync(), r => r.IpAddress == "127.7.7.0/24");

        var view = await Client.GetNetworkScanViewAsync();
        Assert.Contains(view.NetworkScanClients, c => c.Hostname == _host);
        Assert.DoesNotContain(view.NetworkScanClients, c => c.Ip == "127.1.2.0/24");
        Assert.Contains(await Client.GetClientInfosAsync(), c => c.Hostname == _host);
        Assert.False((await Client.GetNetworkScanStateAsync()).NetworkScanStarted);

        var device = await Client.GetNetworkDeviceAsync("aa-bb-cc-00-11-22");
        Assert.Equal(_host, device.Hostname);
        device.Trusted = true;
        device.ReasonTrusted = "the bridge printer";
        await Client.UpdateNetworkDeviceAsync(device);
        ClientInfo stored = await clients.GetClientInfoById(device.Id);
        Assert.Equal((true, "the bridge printer"), (stored.Trusted, stored.ReasonTrusted));
        Assert.Null(await Client.GetNetworkDeviceAsync("NO-SUCH-HOST"));
    }

    [Fact]
    public async Task AwarenessResultsComeFromTheDatabase()
    {
        await server.Get<IGeneralRepository>().AddorUpdateAwarenessData(new Awareness
        {
            Id = _host, ExamineeName = "A. Sailor", ExamineeId = "7", Email = "a@ship.example", Passed = true, Ratio = "9/10",
            StartedAt = DateTime.UtcNow.AddHours(-1), CompletedAt = DateTime.UtcNow, SignoffDate = "2026-12-01",
        });
        // The sync, then the refresh, as the console syncs: each runs the awareness task to its end first (here without a portal licence).
        await Client.SyncAwarenessExamsAsync();
        var result = Assert.Single(await Client.GetAwarenessDataAsync(refresh: true), a => a.Id == _host);
        Assert.Equal(("A. Sailor", true, "9/10"), (result.Examinee_name, result.Passed, result.Ratio));
    }

    [Fact]
    public async Task UpdateRoutesReadTheUpdateProcessorAndStartItsTask()
    {
        var view = await Client.GetUpdateViewAsync();
        Assert.Equal(Guardian.Models.Settings.UpdateSettings.Weekly, view.UpdateType);
        Assert.Equal(0, (await Client.GetDownloadStateAsync()).AlreadyDownloadedFiles);
        Assert.False((await Client.GetEmailUpdateViewAsync()).LastEmailUpdateConnectionCheck);
        Assert.True(await Client.StartUpdateAsync(allowOver20Mb: false));
    }

    [Fact]
    public async Task ToolsPingAndTraceFromTheServerAndReportsNeedThePortal()
    {
        var ping = await Client.PingAsync("127.0.0.1");
        Assert.Equal((IPStatus.Success, "127.0.0.1"), (ping.Status, ping.IpAddress));
        var hop = await Client.TraceRouteHopAsync("127.0.0.1", 1000, 32, 1, false);
        Assert.Equal(IPStatus.Success, hop.Status);

        using var report = await Client.GetLongRunning("Tools/DownloadSecurityReport");
        Assert.Equal(HttpStatusCode.BadGateway, report.StatusCode);
        Assert.Contains("portal did not answer", await report.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task EmailUpdateSetupIsStoredAndItsTestsReportWhatFailed()
    {
        var setup = new EmailUpdatesSettings
        {
            UpdateMethodType = UpdateSettings.Pop3,
            IdentificationSettings = new IdentificationSettings
            {
                VesselName = "MV Testing",
                EmailCredentials = new Credentials { Username = "updates", Password = "pw" },
                SmtpCredentials = new Credentials(),
            },
            AdditionalSettings = new AdditionalSetting
            {
                UpdateServerSettings = new UpdateServerSettings { Address = "127.0.0.1", PortNumber = "9" },
                SmtpSettings = new SmtpSettings { Address = "127.0.0.1", PortNumber = "9" },
                ClientStateSendSettings = new ClientStateSendSettings { EmailSender = "server@ship.example" },
            },
        };
        using (var saved = await Client.Request(HttpMethod.Post, "AntiVirus/SaveEmailUpdateSetup", setup))
            Assert.True(saved.IsSuccessStatusCode);
        var stored = await Client.Get<EmailUpdatesSettings>("AntiVirus/GetEmailUpdateSettings");
        Assert.Equal((UpdateSettings.Pop3, "updates"), (stored.UpdateMethodType, stored.IdentificationSettings.EmailCredentials.Username));
        // The console reads the stored method as set up, so its download page opens no method dialog.
        Assert.True(await new EmailUpdateService(Client).IsUpdateMethodConfigured());

        var pop3 = await Client.RequestContent<ValidateCredentialsResponse, EmailUpdatesSettings>(HttpMethod.Post, "AntiVirus/ValidatePop3Mail", setup);
        Assert.False(pop3.issuccessful);
        Assert.Contains("127.0.0.1:9", pop3.message);
        var mail = await Client.RequestContent<ValidateCredentialsResponse, EmailUpdatesSettings>(HttpMethod.Post, "AntiVirus/SendTestEmail?to=bridge@ship.example", setup);
        Assert.False(mail.issuccessful);
        Assert.StartsWith("Sending test email failed - ", mail.message);
        var noRecipient = await Client.RequestContent<ValidateCredentialsResponse, EmailUpdatesSettings>(HttpMethod.Post, "AntiVirus/SendTestEmail?to=", setup);
        Assert.Equal("Sending test email failed - The recipient address is empty.", noRecipient.message);
        var daily = await Client.RequestContent<ValidateCredentialsResponse, IdentificationSettings>(HttpMethod.Post, "AntiVirus/ValidateDailyDownload",
            new IdentificationSettings { DownloadCredentials = new Credentials { Username = "crew", Password = "pw" } });
        Assert.False(daily.issuccessful);
    }

    [Fact]
    public async Task ConsoleWaitsWhileTheServerStartsAndIsServedOnceItsDatabaseIsReady()
    {
        string role = "guardian_late_" + Guid.NewGuid().ToString("N")[..8];
        string pipe = "guardian-admin-" + Guid.NewGuid().ToString("N")[..8];
        string connection = new NpgsqlConnectionStringBuilder(PostgresDatabase.Server) { Username = role, Password = "late", Database = role }.ToString();
        await using var app = ServerHost.Build($"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(0, 255)}.{Random.Shared.Next(2, 255)}",
            pipe, connection, Path.Combine(ConsoleServer.TempFolder, role));
        await app.StartAsync();
        ConsoleServer.LinkConsolePipeTo(pipe);
        try
        {
            Task<string> version = new ServerServiceClient().GetServiceVersionAsync();
            await Task.Delay(TimeSpan.FromSeconds(1));
            Assert.False(version.IsCompleted);
            PostgresDatabase.Execute($"CREATE ROLE {role} LOGIN CREATEDB PASSWORD 'late'");
            Assert.NotEmpty(await version.WaitAsync(TimeSpan.FromSeconds(90)));
        }
        finally
        {
            server.RestoreLink();
            await app.StopAsync();
            NpgsqlConnection.ClearAllPools();
            PostgresDatabase.Execute($"DROP DATABASE IF EXISTS {role} WITH (FORCE)");
            PostgresDatabase.Execute($"DROP ROLE IF EXISTS {role}");
        }
    }
}
