using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Guardian.Client.Service.Processors.Services;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Models;
using Guardian.Core.Models.Daily;
using Guardian.Core.Resources;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Models.ApplicationLog;
using Guardian.Server.Service.Models.Logcollector;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.Tests.Server;

// Inside the namespace, so it wins over the namespace Guardian.Client (004).
using EsetClient = Guardian.EfCore.Models.Eset.Client;
using ClientType = Guardian.EfCore.Models.ClientInfo.Type;

/// <summary>The client service's HTTP client against the running server, one test per route group.</summary>
[Collection(ServerCollection.Name)]
public sealed class ClientApiTests(ServerHost server)
{
    private readonly HttpServerApiClient _api = new();
    private readonly string _host = "PC-" + Guid.NewGuid().ToString("N")[..8];

    private T Get<T>() => server.Services.GetRequiredService<T>();
    private string Folder(string name) => Get<IPathHelper>().GetResourcePath(name);
    private static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonDefaults.CaseInsensitive);

    [Fact]
    public async Task UploadedLogsLandInTheServerLogStore()
    {
        var logs = new EsetClient { VirusLogs = [new VirusLog { Time = "2026-12-01 10:00:00", ThreatName = "Eicar", LogSaveDate = DateTime.UtcNow }] };
        await _api.UploadEsetLogsAsync(server.Address, _host, JsonSerializer.Serialize(logs));

        EsetClient stored = null;
        for (int i = 0; i < 50 && stored == null; i++, await Task.Delay(100))
            stored = await Get<IServerLogRepository>().GetServerLogsByHostname(_host);
        Assert.Equal("Eicar", Assert.Single(stored.VirusLogs).ThreatName);
        Assert.Equal("127.0.0.1", stored.ClientIpAdres);
    }

    [Fact]
    public async Task ClientInfoSyncStoresTheClientDevicesAndFactsAndShutdownMarksIt()
    {
        var payload = new ClientDataPayload
        {
            ClientInfo = new ClientInfo { MacAddresses = ["aabbccddeeff"], Os = "Windows 11", OsType = "64-bits" },
            DeviceInfos = [new DeviceInfo { Source = "usb", Serial = "S-1", Manufacturer = "Acme", Model = "Stick" }],
            Facts = new ComputerFacts { Manufacturer = "Acme", Model = "Box" },
        };
        await _api.UploadClientInfoAsync(server.Address, _host, JsonSerializer.Serialize(payload));
        await _api.UploadShutdownAsync(server.Address, _host, JsonSerializer.Serialize(payload));

        var clients = Get<IClientInfoRepository>();
        ClientInfo stored = await clients.GetClientInfoByHostName(_host, null);
        Assert.Equal(["AA:BB:CC:DD:EE:FF"], stored.MacAddresses);
        Assert.Equal(ClientType.Installed, stored.Type);
        Assert.True(stored.Shutdown);
        Assert.Equal("Stick", Assert.Single(await clients.GetDeviceInfosByHostname(_host)).Model);
        Assert.Equal("Box", (await clients.GetFacts(stored.Id)).Model);
        Assert.Single(await clients.GetClientInfos(), c => c.Hostname == _host);
    }

    [Fact]
    public async Task SettingsRegisterTheClientAndHandOutEachQueuedActionOnce()
    {
        await _api.GetSettingsForClientAsync(server.Address, _host);
        var settings = Get<IServerSettingsRepository>();
        SettingsClient client = await settings.GetSettingsClientByHostname(_host);
        await settings.QueueClientAction(client.Id!.Value, ClientActions.ClientActionsEnum.StartEsetScan);

        var first = Read<SettingsClient>(await _api.GetSettingsForClientAsync(server.Address, _host));
        var second = Read<SettingsClient>(await _api.GetSettingsForClientAsync(server.Address, _host));

        Assert.Equal(ClientActions.ClientActionsEnum.StartEsetScan, Assert.Single(first.ClientActions).Action);
        Assert.Equal(60, first.ClientSettings.SyncClientSettingsIntervalSeconds);
        Assert.Empty(second.ClientActions);
        Assert.True(Assert.Single((await settings.GetSettingsClientByHostname(_host)).ClientActions).Triggered);
    }

    [Fact]
    public async Task UpdateManifestCarriesTheFilesTheClientLacks()
    {
        string set = Path.Combine(Folder(FolderStructure.EsetUpdatesFolder), _host, "x64");
        Directory.CreateDirectory(set);
        try
        {
            File.WriteAllText(Path.Combine(set, "held.nup"), "held");
            File.WriteAllText(Path.Combine(set, "new.nup"), "new");
            using var held = File.OpenRead(Path.Combine(set, "held.nup"));
            var manifest = new[] { new DailyManifest { Filename = $"{_host}/x64/held.nup", Filesize = 4, Filecrc32 = Get<ICryptoHelper>().CalcCRC32Hash(held) } };

            var answer = Read<HTTPManifest>(await _api.PostEsetUpdateManifestAsync(server.Address, _host, JsonSerializer.Serialize(manifest)));

            Assert.Equal(UpdateSettings.Weekly, answer.UpdateType);
            SendFileMessage file = Assert.Single(answer.Manifest, f => f.FileLocation.StartsWith(_host));
            Assert.Equal(("new.nup", $"{_host}/x64", "new"), (file.FileName, file.FileLocation, Encoding.UTF8.GetString(file.File)));
        }
        finally
        {
            Directory.Delete(Path.Combine(Folder(FolderStructure.EsetUpdatesFolder), _host), recursive: true);
        }
    }

    [Fact]
    public async Task LicenceFilesAreServedFromTheLicenceFolder()
    {
        string file = Path.Combine(Folder(FolderStructure.EsetLicenseFolder), _host + ".lf");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "licence");
        try
        {
            var files = Read<List<SendFileMessage>>(await _api.GetLicenseFilesAsync(server.Address, _host));
            Assert.Equal("licence", Encoding.UTF8.GetString(Assert.Single(files, f => f.FileName == _host + ".lf").File));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task StagedPolicyXmlIsPendingUntilAcknowledged()
    {
        foreach (var (folder, pending, acknowledge) in new (string, Func<Task<string>>, Func<Task>)[]
        {
            (FolderStructure.EsetXmlFolder, () => _api.GetPendingEsetXmlAsync(server.Address, _host), () => _api.AcknowledgeEsetXmlAsync(server.Address, _host)),
            (FolderStructure.DeviceControlXmlFolder, () => _api.GetPendingDeviceControlXmlAsync(server.Address, _host), () => _api.AcknowledgeDeviceControlXmlAsync(server.Address, _host)),
        })
        {
            Directory.CreateDirectory(Folder(folder));
            File.WriteAllText(Path.Combine(Folder(folder), _host + ".xml"), "<policy/>");

            Assert.Equal("<policy/>", Encoding.UTF8.GetString(Read<SendFileMessage>(await pending()).File));
            await acknowledge();
            Assert.Equal("", await pending());
        }
    }

    [Fact]
    public async Task LogcollectorTriggerIsReadFromTheClientRecordAndTheUploadClearsIt()
    {
        var clients = Get<IClientInfoRepository>();
        await clients.AddorUpdateClientInfo(new ClientInfo { Hostname = _host, Type = ClientType.Installed, LogcollectorTrigger = true, LogcollectorDays = 7, LogcollectorFlags = 3 });

        var trigger = Read<LogcollectorMessage>(await _api.GetLogcollectorTriggerAsync(server.Address, _host));
        await _api.UploadLogcollectorAsync(server.Address, _host, "collected.json", "{\"data\":1}");

        Assert.Equal((true, 7, 3L), (trigger.Trigger, trigger.Days, trigger.Flags));
        ClientInfo stored = await clients.GetClientInfoByHostName(_host, null);
        Assert.False(stored.LogcollectorTrigger);
        Assert.NotNull(stored.LogcollectorLastGenerated);
        Assert.Equal("{\"data\":1}", File.ReadAllText(Path.Combine(Folder(FolderStructure.LogcollectorJsonFolder), _host, "collected.json")));
    }

    [Fact]
    public async Task ResearchAndApplicationLogsAreKeptPerClient()
    {
        await _api.UploadResearchAsync(server.Address, _host, "{\"research\":true}");
        await _api.UploadApplicationLogAsync(server.Address, _host, "client-20261201.log", "started");

        Assert.Equal("{\"research\":true}", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(Folder(FolderStructure.DataFolder), "Research", _host)))));
        Assert.Equal("started", File.ReadAllText(Path.Combine(Folder(FolderStructure.LogsFolder), _host, "client-20261201.log")));
        var serverLogs = Read<List<LogInformation>>(await _api.GetApplicationLogsListAsync(server.Address, _host));
        Assert.Contains(serverLogs, log => Path.GetFileName(log.LogLocation).StartsWith("server-"));
    }

    [Fact]
    public async Task AgentConfigNeedsTheManagementLicence()
    {
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => _api.GetEsetProtectConfigAsync(server.Address, _host));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }
}
