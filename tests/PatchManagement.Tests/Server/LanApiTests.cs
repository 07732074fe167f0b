using System.IO.Hashing;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Patch.Management.Client.WindowsUpdate;
using Patch.Management.Core.Clients;
using Patch.Management.Core.Enums;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models;
using Patch.Management.Core.Models.Api;
using Patch.Management.Core.Models.Api.PackageDetails;
using Patch.Management.Core.WindowsUpdate;
using Patch.Management.EFCore.Services.Interface;

namespace PatchManagement.Tests.Server;

/// <summary>
/// The client LAN API, driven through 011's own clients (ServerApiClient with its PackageFileSyncClient,
/// HttpClientService's download, WuServerClient).
/// </summary>
[Collection(PmServerCollection.Name)]
public sealed class LanApiTests(PmServerHost host)
{
    [Fact]
    public async Task ProbeNamesTheProduct()
    {
        using var http = host.Client();
        using var answer = await http.GetAsync("/");
        Assert.Equal(PmServerHost.Product, Assert.Single(answer.Headers.GetValues("X-PM-Product")));
    }

    [Fact]
    public async Task PackagesAndDetailsComeFromTheCatalogueAndTheCheckInIsStored()
    {
        var id = "pkg-" + Guid.NewGuid().ToString("N")[..8];
        Assert.True(await host.Services.GetRequiredService<IPackagesService>().Upsert(Package(id)));
        var client = PmClient.For(host, out _);

        Assert.Contains(await client.GetPackagesAsync(), p => p.Id == id && p.Name == "Tool " + id);
        var details = await client.GetPackageDetailsAsync(id);
        Assert.True(details!.IsActive);
        Assert.Equal("start msiexec", Assert.Single(details.Install_Steps!).action);
        Assert.Equal("setup.msi", Assert.Single(details.Archive_Contents).filename);
        Assert.True(details.Clients.install!.client);
        Assert.Null(await client.GetPackageDetailsAsync("none"));
        using (var http = host.Client())
            Assert.DoesNotContain("secret", await http.GetStringAsync("/configuration/getpackageDetails?packageId=" + id));

        // The request is the client's check-in: it lands in the client catalogue through the ingest queue.
        var sql = $"SELECT \"Architecture\" FROM \"ClientDatas\" WHERE \"Hostname\" = '{Dns.GetHostName()}'";
        for (var i = 0; i < 50 && host.Query<string>(sql).Count == 0; i++)
            await Task.Delay(100);
        Assert.Equal("x64", Assert.Single(host.Query<string>(sql)));
    }

    [Fact]
    public async Task PackageFilesAndTheProgramsAClientLacksAreDownloaded()
    {
        var id = "pkg-" + Guid.NewGuid().ToString("N")[..8];
        Assert.True(await host.Services.GetRequiredService<IPackagesService>().Upsert(Package(id)));
        var folder = Path.Combine(host.StoreFolder, "data", id);
        Directory.CreateDirectory(Path.Combine(folder, "bin"));
        await File.WriteAllTextAsync(Path.Combine(folder, "setup.msi"), "msi");
        await File.WriteAllTextAsync(Path.Combine(folder, "bin", "app.exe"), "app v2");
        await File.WriteAllTextAsync(Path.Combine(folder, "bin", "same.exe"), "same");
        var client = PmClient.For(host, out _);
        var details = (await client.GetPackageDetailsAsync(id))!;
        var install = Path.Combine(host.StoreFolder, "client-" + id);
        details.Details.InstallFolder = install;

        // An archive file, as ClientSyncFilesProcessor downloads it, and one the server does not have.
        var files = new HttpClientService(new HttpClient());
        Directory.CreateDirectory(install);
        Assert.True((await files.DownloadFileWithStatusAsync(string.Format(details.ServerRootDownloadUrl, "setup.msi"), Path.Combine(install, "setup.msi"))).Ok);
        Assert.Equal("msi", await File.ReadAllTextAsync(Path.Combine(install, "setup.msi")));
        Assert.True((await files.DownloadFileWithStatusAsync(string.Format(details.ServerRootDownloadUrl, "missing.msi"), Path.Combine(install, "m"))).NotFound);

        // The "sync update" step: the client's manifest holds same.exe as the server has it and
        // app.exe in another build, so only app.exe is fetched (and checked against its SHA-256).
        var manifest = Path.Combine(install, "syncFilesUpdate.json");
        await File.WriteAllTextAsync(manifest, JsonSerializer.Serialize(new[] { Live("same.exe", "same"), Live("app.exe", "app v1") }, JsonOptions.Default));
        Assert.True(await client.SyncPackageFilesAsync(id, manifest, details));
        Assert.Equal("app v2", await File.ReadAllTextAsync(Path.Combine(install, "bin", "app.exe")));
        Assert.False(File.Exists(Path.Combine(install, "bin", "same.exe")));
    }

    [Fact]
    public async Task StatusReportIsStoredOnceAsClientHistory()
    {
        var host1 = "pc-" + Guid.NewGuid().ToString("N")[..8];
        var report = new StatusRequest
        {
            ClientResults =
            [
                new() { Id = "p1", Hostname = host1, PackageName = "P1", Result = StatusResult.Success, TimeStamp = DateTime.UtcNow, ResultId = Guid.NewGuid() },
                new() { Id = "p2", Hostname = host1, PackageName = "P2", Result = StatusResult.Fail, Reason = "exit 1603", TimeStamp = DateTime.UtcNow, ResultId = Guid.NewGuid() },
            ]
        };
        var client = PmClient.For(host, out _);

        Assert.True(await client.SendStatusResponseAsync(report));
        Assert.True(await client.SendStatusResponseAsync(report));   // a resend
        Assert.Equal(["p1", "p2"], host.Query<string>($"SELECT packageid FROM \"ClientHistories\" WHERE hostname = '{host1}' ORDER BY packageid"));

        // A result without a host is refused, and nothing of its report is stored.
        var id = Guid.NewGuid().ToString("N");
        report.ClientResults = [new() { Id = id, Hostname = host1, TimeStamp = DateTime.UtcNow }, new() { Id = id, Hostname = " ", TimeStamp = DateTime.UtcNow }];
        Assert.False(await client.SendStatusResponseAsync(report));
        Assert.Empty(host.Query<string>($"SELECT packageid FROM \"ClientHistories\" WHERE packageid = '{id}'"));
    }

    [Fact]
    public async Task WuInventoryIsStoredAndAnsweredPolicyPendingWhileWuIsSuppressed()
    {
        var name = "wu-" + Guid.NewGuid().ToString("N")[..8];
        var inventory = new WuHostInventory { Hostname = name + ".fleet.local", ObservedAt = DateTimeOffset.UtcNow, CurrentBuild = 26100, AgentVersion = "3.0.1" };
        var client = new WuServerClient(PmClient.Http, new ServerEndpoint(), NullLogger<WuServerClient>.Instance);

        // The self-check suppressed wu-inventory-v1 (policy_root_mismatch), so no policy is ever pulled.
        var answer = await client.PostInventoryAsync(host.Address, inventory, CancellationToken.None);
        Assert.Equal(WuLanOutcome.PolicyPending, answer.Outcome);
        Assert.False(answer.ServerAdvertisesWu);
        Assert.NotNull(answer.RetryAfter);
        Assert.Equal("3.0.1", Assert.Single(host.Query<string>($"SELECT version FROM \"WuHostInventory\" WHERE hostname = '{name.ToUpperInvariant()}'")));
    }

    [Fact]
    public async Task InstallersServesOnlyMsiFilesOfItsFolder()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "installers");
        var name = "agent-" + Guid.NewGuid().ToString("N")[..8] + ".msi";
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, name), "installer");
        try
        {
            using var http = host.Client();
            Assert.Equal("installer", await http.GetStringAsync("/installers/" + name));
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/installers/..%2Fsecret.msi")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/installers/" + Path.ChangeExtension(name, ".exe"))).StatusCode);
        }
        finally
        {
            File.Delete(Path.Combine(folder, name));
        }
    }

    private static LiveFileManifest Live(string name, string content)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(content);
        return new LiveFileManifest { Filename = name, Filesize = bytes.Length, Filecrc32 = Crc32.HashToUInt32(bytes) };
    }

    private static PackageDetailsData Package(string id) => new()
    {
        id = id,
        name = "Tool " + id,
        version = "1.0",
        package_type = "software",
        download_username = "user",
        download_password = "secret",
        active = true,
        details = new Details { InstallFolder = @"C:\Tool" },
        archive_contents = [new ArchiveContent { filename = "setup.msi", filesha256 = "00", download_url = "https://cloud/setup.msi" }],
        install_steps = [new Command { order = 1, action = "start msiexec", file = "setup.msi" }],
        update_steps = [],
        remove_steps = [],
        clients = new Clients { install = new Host { client = true } },
    };
}
