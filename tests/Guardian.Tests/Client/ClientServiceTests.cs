using System.Net;
using System.Text;
using System.Text.Json;
using Guardian.Core.ESETTools;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Core.Resources;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using static Guardian.EfCore.Models.Settings.ClientActions;
using static Guardian.Tests.Poll;

namespace Guardian.Tests.Client;

// Inside the namespace, so it wins over the namespace Guardian.Client (004).
using EsetClient = Guardian.EfCore.Models.Eset.Client;
using ClientType = Guardian.EfCore.Models.ClientInfo.Type;

/// <summary>
/// The running client service against the running server, reached through the pin file: one test
/// per job, each run through the client's scheduler and checked where its result lands on the
/// server (its database, or its folders) and, for what the server sends, on the client.
/// </summary>
[Collection(ClientServiceCollection.Name)]
public sealed class ClientServiceTests(ClientServiceHost client)
{
    private static readonly string Host = Dns.GetHostName();
    private T Server<T>() => client.Server.Services.GetRequiredService<T>();
    private string ServerFolder(string name) => Server<IPathHelper>().GetResourcePath(name);
    private string ClientFolder(string name) => Path.Combine(client.Folder, name);
    private string Actions => File.Exists(Path.Combine(client.Product, "actions.log")) ? File.ReadAllText(Path.Combine(client.Product, "actions.log")) : "";

    private void ProductAnswers(string call, object answer) => File.WriteAllText(Path.Combine(client.Product, call + ".json"), JsonSerializer.Serialize(answer));

    private async Task Queue(ClientActionsEnum action)
    {
        var settings = Server<IServerSettingsRepository>();
        await settings.CreateNewClient(Host);
        await settings.QueueClientAction((await settings.GetSettingsClientByHostname(Host)).Id!.Value, action);
    }

    [Fact]
    public async Task ProductLogsAreSavedThenSentToTheServerLogStore()
    {
        string threat = "Threat-" + Guid.NewGuid().ToString("N")[..8];
        ProductAnswers("logs", new { id = 1, result = new { virlog = new { logs = new[] { new Dictionary<string, string> { ["Time"] = DateTime.Now.ToString(RmmTime.Format), ["Threat Name"] = threat } } } } });

        await client.RunJob("SaveEsetLogs");
        await client.RunJob("SendEsetLogs");

        EsetClient stored = await Eventually(() => Server<IServerLogRepository>().GetServerLogsByHostname(Host),
            logs => logs?.VirusLogs?.Any(l => l.ThreatName == threat) == true);
        Assert.NotNull(Assert.Single(stored.VirusLogs, l => l.ThreatName == threat).TimeUtc);
        Assert.Equal("127.0.0.1", stored.ClientIpAdres);
    }

    [Fact]
    public async Task ClientInfoCarriesTheProductStateTheFactsAndTheUsbDevices()
    {
        ProductAnswers("application-info", new { id = 1, result = new { version = "11.1.42", modules = new[] { new { id = "engine", version = "30123", date = "20261201" } } } });
        string device = Path.Combine(client.UsbDevices, "1-1");
        Directory.CreateDirectory(device);
        foreach (var (name, value) in new[] { ("idVendor", "0781"), ("idProduct", "5581"), ("product", "Ultra"), ("serial", "S-42") })
            File.WriteAllText(Path.Combine(device, name), value);

        await client.RunJob("ClientInfo");

        var clients = Server<IClientInfoRepository>();
        ClientInfo stored = await clients.GetClientInfoByHostName(Host, null);
        Assert.Equal(("11.1.42", "30123", "20261201", true, ClientType.Installed), (stored.EsetProductVersion, stored.EsetVersion, stored.EsetSigdate, stored.EsetRmmEnabled, stored.Type));
        Assert.Equal(NetworkHelper.FormatMacs(NetworkHelper.GetPhysicalMacAddresses()), stored.MacAddresses);
        Assert.Equal(@"USB\VID_0781&PID_5581", Assert.Single(await clients.GetDeviceInfosByHostname(Host), d => d.Serial == "S-42").ClassId);
        Assert.Equal(Host, (await clients.GetFacts(stored.Id)).Hostname);
    }

    [Fact]
    public async Task StoppingTheServiceReportsTheShutdown()
    {
        await client.RunJob("ClientInfo");
        await client.StopAsync();
        bool shutdown = (await Server<IClientInfoRepository>().GetClientInfoByHostName(Host, null)).Shutdown;
        await client.StartAsync();

        Assert.True(shutdown);
    }

    [Fact]
    public async Task SettingsSyncRunsTheQueuedActionsOnce()
    {
        File.Delete(Path.Combine(client.Product, "actions.log"));
        await Queue(ClientActionsEnum.StartEsetScan);
        await Queue(ClientActionsEnum.TriggerEsetUpdate);

        await client.RunJob("Settings");
        await client.RunJob("Settings");

        Assert.Equal(["scan\t", "update\t"], Actions.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Order());
        Assert.All((await Server<IServerSettingsRepository>().GetSettingsClientByHostname(Host)).ClientActions, a => Assert.True(a.Triggered));
    }

    [Fact]
    public async Task AnIntervalTheServerLeavesAtZeroKeepsTheSettingsStoreDefault()
    {
        await client.RunJob("Settings");

        var local = await client.Host.Services.GetRequiredService<IClientSettingsRepository>().GetSettings();
        var scheduler = await client.Host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
        var trigger = (ISimpleTrigger)await scheduler.GetTrigger(new TriggerKey("LogcollectorData", "client"));
        Assert.Equal((0, TimeSpan.FromSeconds(604800)), (local.SyncClientLogcollectorDataSeconds, trigger.RepeatInterval));
    }

    [Fact]
    public async Task ResearchActionSendsTheProductStateToTheServer()
    {
        ProductAnswers("protection-status", new { id = 1, result = new { status = "research-" + Guid.NewGuid().ToString("N")[..6] } });
        string status = JsonDocument.Parse(File.ReadAllText(Path.Combine(client.Product, "protection-status.json"))).RootElement.GetProperty("result").GetProperty("status").GetString();
        await Queue(ClientActionsEnum.RunResearch);

        await client.RunJob("Settings");

        string research = Path.Combine(ServerFolder(FolderStructure.DataFolder), "Research", Host);
        Assert.Contains(Directory.GetFiles(research), file => File.ReadAllText(file).Contains(status));
    }

    [Fact]
    public async Task AgentSetupInstallsThePackageWithTheServersConfiguration()
    {
        // Behind the licence check: as if the portal login had given a management licence.
        Server<IWritableOptions<CredentialOptions>>().Update(o => o.LicenseType = LicenseTypeEnum.EsetProtect);
        // The server runs on this computer, so this client is its communication PC.
        string cached = Path.Combine(ServerFolder(FolderStructure.EsetProtectFolder), client.Server.Address, "install_config_commpc.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(cached));
        File.WriteAllText(cached, "[Config]\nP_HOSTNAME=" + client.Server.Address);
        Directory.CreateDirectory(ClientFolder(FolderStructure.EsetProtectFolder));
        File.WriteAllText(Path.Combine(ClientFolder(FolderStructure.EsetProtectFolder), "agent.msi"), "{\"ProductVersion\":\"12.0.1\",\"UpgradeCode\":\"{A1}\"}");
        try
        {
            await Queue(ClientActionsEnum.RunEsetProtectSetup);
            await client.RunJob("Settings");

            Assert.Equal("{\"{A1}\":\"12.0.1\"}", File.ReadAllText(Path.Combine(client.Folder, "windows-installer", "installed.json")));
            Assert.Equal(File.ReadAllText(cached), File.ReadAllText(Path.Combine(ClientFolder(FolderStructure.EsetProtectFolder), "install_config.ini")));
        }
        finally
        {
            Server<IWritableOptions<CredentialOptions>>().Update(o => o.LicenseType = null);
            Directory.Delete(ClientFolder(FolderStructure.EsetProtectFolder), recursive: true);
        }
    }

    [Fact]
    public async Task UpdateFilesTheClientLacksAreFetchedAndTheProductUpdates()
    {
        string set = "set-" + Guid.NewGuid().ToString("N")[..6];
        Directory.CreateDirectory(Path.Combine(ServerFolder(FolderStructure.EsetUpdatesFolder), set));
        File.WriteAllText(Path.Combine(ServerFolder(FolderStructure.EsetUpdatesFolder), set, "em000.nup"), "module");
        try
        {
            await client.RunJob("EsetUpdates");

            Assert.Equal("module", File.ReadAllText(Path.Combine(ClientFolder(FolderStructure.EsetUpdatesFolder), set, "em000.nup")));
            Assert.Contains("update\t", Actions);
        }
        finally
        {
            Directory.Delete(Path.Combine(ServerFolder(FolderStructure.EsetUpdatesFolder), set), recursive: true);
        }
    }

    [Fact]
    public async Task LicenceFilesAreAddedToTheProduct()
    {
        string licence = "licence-" + Guid.NewGuid().ToString("N")[..6] + ".lf";
        Directory.CreateDirectory(ServerFolder(FolderStructure.EsetLicenseFolder));
        File.WriteAllText(Path.Combine(ServerFolder(FolderStructure.EsetLicenseFolder), licence), "seat");
        try
        {
            await client.RunJob("EsetLicenses");

            Assert.Contains($"license-add\t{Path.Combine(ClientFolder(FolderStructure.EsetLicenseFolder), licence)}", Actions);
        }
        finally
        {
            File.Delete(Path.Combine(ServerFolder(FolderStructure.EsetLicenseFolder), licence));
        }
    }

    [Fact]
    public async Task StagedPolicyXmlIsAppliedAndAcknowledged()
    {
        foreach (var (folder, job, action) in new[] { (FolderStructure.EsetXmlFolder, "EsetXml", "configuration-set\t"), (FolderStructure.DeviceControlXmlFolder, "DeviceControlXml", "policies\t") })
        {
            string staged = Path.Combine(ServerFolder(folder), Host + ".xml");
            Directory.CreateDirectory(ServerFolder(folder));
            File.WriteAllText(staged, "<policy/>");

            await client.RunJob(job);

            Assert.False(File.Exists(staged));
            Assert.Contains(action, Actions);
        }
        Assert.Contains("policies\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes("<policy/>")), Actions);
    }

    [Fact]
    public async Task RequestedLogCollectionIsUploadedAndClearsTheTrigger()
    {
        await client.RunJob("ClientInfo");
        var clients = Server<IClientInfoRepository>();
        ClientInfo record = await clients.GetClientInfoByHostName(Host, null);
        (record.LogcollectorTrigger, record.LogcollectorDays, record.LogcollectorFlags) = (true, 3, 5);
        await clients.AddorUpdateClientInfo(record);
        File.WriteAllText(Path.Combine(client.Product, "logcollector.xml"), "<collected/>");

        await client.RunJob("LogcollectorRequest");

        ClientInfo collected = await clients.GetClientInfoByHostName(Host, null);
        Assert.Equal((false, true), (collected.LogcollectorTrigger, collected.LogcollectorLastGenerated.HasValue));
        Assert.Contains("logcollector\t/Age:3 /Targets:Proc,EvLogApp ", Actions);
        Assert.Contains(Directory.GetFiles(Path.Combine(ServerFolder(FolderStructure.LogcollectorJsonFolder), Host)), f => File.ReadAllText(f) == "<collected/>");
    }

    [Fact]
    public async Task ScheduledLogCollectionIsUploaded()
    {
        string collected = "<weekly-" + Guid.NewGuid().ToString("N")[..6] + "/>";
        File.WriteAllText(Path.Combine(client.Product, "logcollector.xml"), collected);

        await client.RunJob("LogcollectorData");

        Assert.Contains(Directory.GetFiles(Path.Combine(ServerFolder(FolderStructure.LogcollectorJsonFolder), Host)), f => File.ReadAllText(f) == collected);
        Assert.Empty(Directory.GetFiles(ClientFolder(FolderStructure.LogcollectorJsonFolder)));
    }

    [Fact]
    public async Task ApplicationLogsAreKeptOnTheServerPerClient()
    {
        await client.RunJob("ApplicationLogs");

        string log = Path.Combine(ServerFolder(FolderStructure.LogsFolder), Host, $"client-{DateTime.Now:yyyyMMdd}.log");
        Assert.Contains("Quartz scheduler started", File.ReadAllText(log));
    }

    [Fact]
    public async Task TrayIsStartedInTheUserSessionWhenItIsNotRunning()
    {
        string tray = Path.Combine(client.Folder, "Guardian.ClientSystemTray.exe");
        string started = Path.Combine(client.Folder, "tray.pid");
        File.WriteAllText(tray, $"#!/bin/sh\necho $$ > '{started}'\nwhile :; do sleep 1; done\n");
        File.SetUnixFileMode(tray, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string display = Environment.GetEnvironmentVariable("DISPLAY");
        Environment.SetEnvironmentVariable("DISPLAY", display ?? ":99");
        try
        {
            await client.RunJob("SystemTray");
            string pid = await Eventually(() => Task.FromResult(File.Exists(started) ? File.ReadAllText(started).Trim() : ""), p => p != "");
            await client.RunJob("SystemTray");

            Assert.NotEqual("", pid);
            Assert.Equal(pid, File.ReadAllText(started).Trim());
            System.Diagnostics.Process.GetProcessById(int.Parse(pid)).Kill();
        }
        finally
        {
            Environment.SetEnvironmentVariable("DISPLAY", display);
            File.Delete(tray);
        }
    }
}
