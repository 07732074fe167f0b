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
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.Tests.Server;

/// <summary>
/// The client service's HTTP client against the running server, for the routes' rules the client's
/// jobs (ClientServiceTests) don't reach.
/// </summary>
[Collection(ServerCollection.Name)]
public sealed class ClientApiTests(ServerHost server)
{
    private readonly HttpServerApiClient _api = new();
    private readonly string _host = "PC-" + Guid.NewGuid().ToString("N")[..8];

    private T Get<T>() => server.Services.GetRequiredService<T>();
    private string Folder(string name) => Get<IPathHelper>().GetResourcePath(name);
    private static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonDefaults.CaseInsensitive);

    [Fact]
    public async Task AClientAskingForItsSettingsTheFirstTimeIsRegisteredWithTheServerDefaults()
    {
        var answer = Read<SettingsClient>(await _api.GetSettingsForClientAsync(server.Address, _host));

        Assert.Equal(60, answer.ClientSettings.SyncClientSettingsIntervalSeconds);
        Assert.NotNull(await Get<IServerSettingsRepository>().GetSettingsClientByHostname(_host));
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
    public async Task AgentConfigNeedsTheManagementLicence()
    {
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => _api.GetEsetProtectConfigAsync(server.Address, _host));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }
}
