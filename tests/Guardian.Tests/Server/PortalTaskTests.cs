using System.IO.Pipes;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Models.Acknowledgements;
using Guardian.Core.Models.Awareness;
using Guardian.Core.Models.NewsItem;
using Guardian.Core.Models.Settings;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Core.Resources;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Database;
using Guardian.Server.Service.Jobs;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using Guardian.Servers.Stubs;
using Guardian.Stubs;
using Guardian.Tests.EfCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Quartz;
using Quartz.Impl.Matchers;
using static Guardian.Tests.Poll;

namespace Guardian.Tests.Server;

using EsetClient = Guardian.EfCore.Models.Eset.Client;
using ClientType = Guardian.EfCore.Models.ClientInfo.Type;

/// <summary>
/// A server host whose config store points the portal API at the portal stand-in, started on an
/// empty database; then, behind the licence check, a Full licence is stored as if an earlier
/// portal login had given it (the stand-in itself refuses every login).
/// </summary>
public sealed class PortalHost : IAsyncLifetime
{
    public PortalStandIn Portal { get; } = new();
    public WebApplication App { get; private set; }
    public string AdminPipe { get; } = "guardian-admin-" + Guid.NewGuid().ToString("N")[..8];

    private readonly string _database = "guardian_portal_" + Guid.NewGuid().ToString("N")[..12];
    private readonly string _storeFolder = Path.Combine(Path.GetTempPath(), "guardian-portal-" + Guid.NewGuid().ToString("N")[..8]);

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_storeFolder);
        var config = new FileConfigStore(Path.Combine(_storeFolder, "config.json"));
        config.Set("ApiBaseUrl", Portal.Url);
        config.Set("ApiBasePath", Portal.ApiPath);
        // The update mirror is not these tests' stand-in; pointed here, it is no outside address.
        config.Set("EsetUpdatesBaseUrl", Portal.Url);

        string address = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(0, 255)}.{Random.Shared.Next(2, 255)}";
        App = ServerHost.Build(address, AdminPipe,
            new NpgsqlConnectionStringBuilder(PostgresDatabase.Server) { Database = _database }.ToString(), _storeFolder);
        await App.StartAsync();
        await App.Services.GetRequiredService<DbReadyState>().WaitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(90)).Token);

        // The scheduler starts every task once at start; those runs (without a licence) end first.
        IScheduler scheduler = await App.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
        for (int i = 0; i < 600 && !await StartRunsEnded(scheduler); i++)
            await Task.Delay(100);

        App.Services.GetRequiredService<IWritableOptions<CredentialOptions>>().Update(options =>
        {
            options.Username = "vessel";
            options.Password = "secret";
            options.VesselName = "MV Stand-in";
            options.LicenseType = LicenseTypeEnum.Full;
        });
    }

    private static async Task<bool> StartRunsEnded(IScheduler scheduler)
    {
        var jobs = await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(TaskTriggerKeys.Group));
        if (!scheduler.IsStarted || jobs.Count == 0 || (await scheduler.GetCurrentlyExecutingJobs()).Count > 0) return false;
        foreach (JobKey job in jobs)
            if ((await scheduler.GetTriggersOfJob(job)).Any(t => t.Key.Group == TaskTriggerKeys.Group && t.GetPreviousFireTimeUtc() is null)) return false;
        return true;
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        Portal.Dispose();
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(PostgresDatabase.Server) { Database = "postgres" }.ToString());
        connection.Open();
        using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)", connection);
        command.ExecuteNonQuery();
        Directory.Delete(_storeFolder, recursive: true);
    }
}

/// <summary>
/// Each scheduled task that reaches the portal, started as the scheduler starts it (its Quartz
/// job) on the running server, against the portal stand-in. In the server collection, as the
/// tasks share the program's folders with the client API tests.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class PortalTaskTests(PortalHost server) : IClassFixture<PortalHost>
{
    private readonly string _host = "PC-" + Guid.NewGuid().ToString("N")[..8];

    private T Get<T>() => server.App.Services.GetRequiredService<T>();
    private PortalStandIn Portal => server.Portal;
    private string Folder(string name) => Get<IPathHelper>().GetResourcePath(name);

    private async Task Run(TaskEnum task)
    {
        IScheduler scheduler = await Get<ISchedulerFactory>().GetScheduler();
        await scheduler.TriggerJob(TaskTriggerKeys.JobFor(task));
    }

    /// <summary>The console's HTTP client over the admin pipe, connected the way the console connects.</summary>
    private HttpClient Console() => new(new SocketsHttpHandler
    {
        ConnectCallback = async (_, ct) =>
        {
            var pipe = new NamedPipeClientStream(".", server.AdminPipe, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            await pipe.ConnectAsync(ct);
            return pipe;
        }
    }) { BaseAddress = new Uri("http://guardian-admin/") };

    private Task<PortalStandIn.Upload> Received(string route, Func<PortalStandIn.Upload, bool> match)
        => Eventually(() => Task.FromResult(Portal.Received(route).FirstOrDefault(match)), u => u is not null);

    [Fact]
    public async Task NetworkScanRecordsTheAnsweringAddressOfACustomRange()
    {
        var clients = Get<IClientInfoRepository>();
        await clients.AddorUpdateClientInfo(new ClientInfo { Type = ClientType.CustomRange, Ip = "127.0.0.1/32" });

        await Run(TaskEnum.NetworkScan);

        ClientInfo found = await Eventually(async () => (await clients.GetClientInfos()).FirstOrDefault(c => c.Ip == "127.0.0.1" && c.Type != ClientType.CustomRange),
            c => c is not null);
        Assert.True(found.Pingable);
        Assert.Equal(ClientType.Rogue, found.Type);
        Assert.NotNull(found.LastSeenDate);

        // The console's view shows the run's start and finish, as the scan recorded them.
        TaskInformation run = await Eventually(() => Task.FromResult(Get<INetworkScanProcessor>().GetTaskInformation()), i => i.LastFinished >= i.LastStarted);
        using HttpClient console = Console();
        var view = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(await console.GetStringAsync("NetworkScan/GetNetworkScanView"));
        Assert.Equal((run.LastStarted, run.LastFinished), (view["networkScanStarted"].Deserialize<DateTimeOffset?>(), view["networkScanFinished"].Deserialize<DateTimeOffset?>()));
    }

    [Fact]
    public async Task SendClientInfoSendsTheClientsWithTheirDevices()
    {
        var clients = Get<IClientInfoRepository>();
        await clients.AddorUpdateClientInfo(new ClientInfo { Hostname = _host, Type = ClientType.Installed, Os = "Windows 11" });
        await clients.AddOrUpdateDeviceInfo(new DeviceInfo { Source = "usb", Hostname = _host, Serial = "S-1", Manufacturer = "Acme", Model = "Stick" });

        await Run(TaskEnum.SendClientInfo);

        var sent = await Received("/clientinfo", u => u.Text.Contains(_host));
        ClientInfo client = Assert.Single(JsonSerializer.Deserialize<List<ClientInfo>>(sent.Text), c => c.Hostname == _host);
        Assert.Equal("Stick", Assert.Single(client.DeviceInfos).Model);
    }

    [Fact]
    public async Task SendLogsSendsTheUnsentLogsAndMarksThemSent()
    {
        var logs = Get<IServerLogRepository>();
        string threat = "Eicar-" + _host;
        await logs.AppendClientLogs(new EsetClient { VirusLogs = [new VirusLog { ThreatName = threat, LogSaveDate = DateTime.UtcNow }] }, _host, "127.0.0.1");

        await Run(TaskEnum.SendLogs);

        var sent = await Received("/logs", u => u.Text.Contains(threat));
        Assert.Contains(JsonSerializer.Deserialize<List<EsetClient>>(sent.Text), c => c.ClientHostname == _host);
        await Eventually(logs.GetServerLogsNotSend, unsent => !unsent.Any(c => c.VirusLogs?.Any(v => v.ThreatName == threat) == true));
    }

    [Fact]
    public async Task SendLogcollectorSendsACollectedFileAndDeletesIt()
    {
        var clients = Get<IClientInfoRepository>();
        await clients.AddorUpdateClientInfo(new ClientInfo { Hostname = _host, Type = ClientType.Installed });
        string file = Path.Combine(Folder(FolderStructure.LogcollectorJsonFolder), _host, "collected.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        byte[] content = [0x50, 0x4b, 0x03, 0x04, 0xff, 0x00];
        File.WriteAllBytes(file, content);

        await Run(TaskEnum.SendLogcollector);

        var sent = await Received("/logcollector", u => u.Hostname == _host);
        Assert.Equal("collected.zip", sent.FileName);
        Assert.Equal(content, Convert.FromBase64String(sent.Text));
        ClientInfo client = await Eventually(() => clients.GetClientInfoByHostName(_host, null), c => c.LogcollectorLastSent is not null);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task DownloadLicensesStoresTheLicenceFileForTheClients()
    {
        byte[] licence = Encoding.UTF8.GetBytes("licence of " + _host);
        Portal.GiveLicense("ees", "LIC-" + _host, "2030-01-01", licence);
        string file = Path.Combine(Folder(FolderStructure.EsetLicenseFolder), "ees_license.lf");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.Delete(file);
        try
        {
            await Run(TaskEnum.DownloadLicenses);

            await Eventually(() => Task.FromResult(File.Exists(file) ? File.ReadAllBytes(file) : null), b => b?.SequenceEqual(licence) == true);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task SyncSettingsSendsTheServerAndClientSettings()
    {
        await Get<IServerSettingsRepository>().CreateNewClient(_host);

        await Run(TaskEnum.SyncSettings);

        var sent = await Received("/settings", u => u.Text.Contains(_host));
        var settings = JsonSerializer.Deserialize<SettingsToPortal>(sent.Text);
        Assert.Equal("MV Stand-in", settings.ServerSettings.VesselName);
        Assert.Equal((await Get<IServerSettingsRepository>().GetSettings()).SendLogDataToApiIntervalSeconds, settings.ServerSettings.SendLogDataToApiIntervalSeconds);
        Assert.Contains(settings.ClientSettings, c => c.Hostname == _host);
    }

    [Fact]
    public async Task GetSettingsAppliesThePortalsChangesAndActionsAndFetchesItsNews()
    {
        var settings = Get<IServerSettingsRepository>();
        await settings.CreateNewClient(_host);
        Portal.GiveNews(new NewsItem { subject = "News for " + _host, message = "Patch now", date = DateTime.UtcNow });
        Portal.Settings = new SettingsPortalResponse
        {
            Server_changes = new Server_Changes { SendLogDataToApiIntervalSeconds = 1234 },
            Client_changes = [new Client_Changes { Hostname = _host, SyncClientEsetXml = 77 }],
            Asap_client_actions = [new Asap_Client_Actions { Hostname = _host, ClientActions = ["StartEsetScan"] }],
        };

        await Run(TaskEnum.GetSettings);

        var news = await Eventually(Get<IGeneralRepository>().GetNewsData, n => n.Any(item => item.Subject == "News for " + _host));
        // What the portal left out stays as stored (the update method: the database's Weekly).
        ServerSettings server = await settings.GetSettings();
        Assert.Equal((1234, UpdateSettings.Weekly), (server.SendLogDataToApiIntervalSeconds, server.UpdateSetting));
        SettingsClient client = await settings.GetSettingsClientByHostname(_host);
        Assert.Equal((77, 60), (client.ClientSettings.SyncClientEsetXml, client.ClientSettings.SyncClientSettingsIntervalSeconds));
        Assert.Equal(ClientActions.ClientActionsEnum.StartEsetScan, Assert.Single(client.ClientActions).Action);
    }

    [Fact]
    public async Task GetSettingsStoresThePortalsAcknowledgementsPageByPageButNoneOlderThanTheDetectionLogs()
    {
        DateTime now = DateTime.UtcNow;
        await Get<IServerLogRepository>().AppendClientLogs(new EsetClient { VirusLogs = [new VirusLog { Time = "t-" + _host, ThreatName = "Eicar", LogSaveDate = now }] }, _host, "127.0.0.1");
        string[] ids = [.. Enumerable.Range(1, PortalStandIn.AcknowledgementPageSize + 1).Select(i => $"ack-{i}-{_host}")];
        foreach (string id in ids)
            Portal.GiveAcknowledgement(new AcknowledgementItem { AckId = id, CreatedAtUtc = now, Logs = [new AcknowledgementLogItem { LogClass = "virus", Hostname = _host, Time = "t-" + _host }] });
        Portal.GiveAcknowledgement(new AcknowledgementItem { AckId = "old-" + _host, CreatedAtUtc = now.AddDays(-40) });

        await Run(TaskEnum.GetSettings);

        await Eventually(() => Task.FromResult(Get<ISettingsProcessor>().GetGetSettingsTaskInformation()), i => i.LastFinished >= now);
        var stored = (await Get<IAcknowledgementRepository>().GetAcknowledgementsSince(now.AddDays(-60))).Where(a => a.Acknowledgement.AckId.EndsWith(_host)).ToList();
        Assert.Equal(ids, stored.Select(a => a.Acknowledgement.AckId).Order());
        Assert.All(stored, a => Assert.Equal(1, a.MatchedCount));
    }

    [Fact]
    public async Task SyncEsetXmlStagesEachClientsPolicies()
    {
        await Get<IServerSettingsRepository>().CreateNewClient(_host);
        Portal.GivePolicy("eset-xml", _host, "<policy host=\"" + _host + "\"/>");
        Portal.GivePolicy("device-control-xml", _host, "<devices/>");
        string eset = Path.Combine(Folder(FolderStructure.EsetXmlFolder), _host + ".xml");
        string devices = Path.Combine(Folder(FolderStructure.DeviceControlXmlFolder), _host + ".xml");
        try
        {
            await Run(TaskEnum.SyncEsetXml);

            await Eventually(() => Task.FromResult(File.Exists(devices)), exists => exists);
            Assert.Equal("<policy host=\"" + _host + "\"/>", File.ReadAllText(eset));
            Assert.Equal("<devices/>", File.ReadAllText(devices));
        }
        finally
        {
            File.Delete(eset);
            File.Delete(devices);
        }
    }

    [Fact]
    public async Task DownloadAwarenessDataStoresTheResults()
    {
        string id = "aw-" + _host;
        Portal.GiveAwareness(new AwarenessInputData
        {
            Id = id, Examinee_name = "A. Seaman", Passed = true, Ratio = "9/10",
            Started_at = DateTime.UtcNow.AddHours(-1), Completed_at = DateTime.UtcNow,
        });

        await Run(TaskEnum.DownloadAwarenessData);

        var stored = await Eventually(Get<IGeneralRepository>().GetAwarenessData, rows => rows.Any(r => r.Id == id));
        Assert.Equal(("A. Seaman", true, "9/10"), stored.Where(r => r.Id == id).Select(r => (r.ExamineeName, r.Passed, r.Ratio)).Single());
    }

    [Fact]
    public async Task ConsoleNewsRefreshFetchesFromThePortal()
    {
        Portal.GiveNews(new NewsItem { subject = "Console news " + _host, message = "Read me", date = DateTime.UtcNow });
        using HttpClient console = Console();

        var news = JsonSerializer.Deserialize<List<NewsItem>>(await console.GetStringAsync("News/GetEmergencyCyberNews?refresh=true"));

        Assert.Contains(news, n => n.subject == "Console news " + _host);
        Assert.True(await Get<IGeneralRepository>().GetUnreadNewsCount() > 0);
    }

    [Fact]
    public async Task TaskManagerListsTheTasksAndStartsOneOnRequest()
    {
        using HttpClient console = Console();
        var view = JsonSerializer.Deserialize<TaskManagerViewModel>(await console.GetStringAsync("TaskManager/GetTaskManagerView"), JsonDefaults.CaseInsensitive);
        Assert.Contains(view.Tasks, t => t.TaskName == TaskEnum.DownloadAwarenessData && t.NextStart is not null);

        string threat = "Started-" + _host;
        await Get<IServerLogRepository>().AppendClientLogs(new EsetClient { VirusLogs = [new VirusLog { ThreatName = threat, LogSaveDate = DateTime.UtcNow }] }, _host, "127.0.0.1");
        (await console.PostAsync($"TaskManager/PostStartTask?Task={(int)TaskEnum.SendLogs}", null)).EnsureSuccessStatusCode();

        await Received("/logs", u => u.Text.Contains(threat));
    }

    [Fact]
    public async Task AnOemLicenceSendsTheClientInfoButNoLogs()
    {
        var credentials = Get<IWritableOptions<CredentialOptions>>();
        var logs = Get<IServerLogRepository>();
        string threat = "Oem-" + _host;
        await logs.AppendClientLogs(new EsetClient { VirusLogs = [new VirusLog { ThreatName = threat, LogSaveDate = DateTime.UtcNow }] }, _host, "127.0.0.1");
        await Get<IClientInfoRepository>().AddorUpdateClientInfo(new ClientInfo { Hostname = _host, Type = ClientType.Installed });
        credentials.Update(options => options.LicenseType = LicenseTypeEnum.OEM);
        try
        {
            DateTimeOffset started = DateTimeOffset.UtcNow;
            await Run(TaskEnum.SendLogs);
            await Run(TaskEnum.SendClientInfo);

            await Received("/clientinfo", u => u.Text.Contains(_host));
            await Eventually(() => Task.FromResult(Get<IServerLogProcessor>().GetTaskInformation()), i => i.LastFinished >= started);
            Assert.DoesNotContain(Portal.Received("/logs"), u => u.Text.Contains(threat));
            Assert.Contains(await logs.GetServerLogsNotSend(), c => c.VirusLogs?.Any(v => v.ThreatName == threat) == true);
        }
        finally
        {
            credentials.Update(options => options.LicenseType = LicenseTypeEnum.Full);
        }
    }
}
