using System.IO.Hashing;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Patch.Management.Core.Clients;
using Patch.Management.Core.Enums;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models;
using Patch.Management.Core.Models.Api;
using Patch.Management.Core.Models.Api.PackageDetails;
using Patch.Management.Core.WindowsUpdate;
using Patch.Management.EFCore.Services.Interface;

namespace PatchManagement.Tests.Server;

/// <summary>
/// The client LAN API, driven with the requests 011 sends (ServerApiClient, PackageFileSyncClient,
/// HttpClientService.PostStatusAsync, WuServerClient) and read as 011 reads the answers.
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
        var packages = host.Services.GetRequiredService<IPackagesService>();
        Assert.True(await packages.Upsert(Package(id)));
        using var http = host.Client();

        var listed = await Json<List<PackageManifest>>(http, "/configuration/getpackages?isClientOs=True&bitVersion=x64&clientName=" + id);
        Assert.Contains(listed, p => p.Id == id && p.Name == "Tool " + id);

        using var raw = await http.GetAsync("/configuration/getpackageDetails?packageId=" + id);
        var text = await raw.Content.ReadAsStringAsync();
        Assert.DoesNotContain("secret", text);
        var details = JsonSerializer.Deserialize<PackageServerDetails>(text, JsonOptions.Default)!;
        Assert.True(details.IsActive);
        Assert.Equal("start msiexec", Assert.Single(details.Install_Steps!).action);
        Assert.Equal("setup.msi", Assert.Single(details.Archive_Contents).filename);
        Assert.True(details.Clients.install!.client);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/configuration/getpackageDetails?packageId=none")).StatusCode);

        // The check-in lands in the client catalogue through the ingest queue.
        for (var i = 0; i < 50 && host.Query<string>($"SELECT \"Architecture\" FROM \"ClientDatas\" WHERE \"Hostname\" = '{id}'").Count == 0; i++)
            await Task.Delay(100);
        Assert.Equal("x64", Assert.Single(host.Query<string>($"SELECT \"Architecture\" FROM \"ClientDatas\" WHERE \"Hostname\" = '{id}'")));
    }

    [Fact]
    public async Task SyncFilesServesThePackageFilesAndNamesTheProgramsAClientLacks()
    {
        var id = "pkg-" + Guid.NewGuid().ToString("N")[..8];
        Assert.True(await host.Services.GetRequiredService<IPackagesService>().Upsert(Package(id)));
        var folder = Path.Combine(host.StoreFolder, "data", id);
        Directory.CreateDirectory(Path.Combine(folder, "bin"));
        await File.WriteAllTextAsync(Path.Combine(folder, "setup.msi"), "msi");
        await File.WriteAllTextAsync(Path.Combine(folder, "bin", "app.exe"), "app v2");
        await File.WriteAllTextAsync(Path.Combine(folder, "bin", "same.exe"), "same");
        using var http = host.Client();

        Assert.Equal("msi", await http.GetStringAsync($"/SyncFiles/setup.msi?packageId={id}"));
        Assert.Equal("app v2", await http.GetStringAsync($"/SyncFiles/app.exe?packageId={id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/SyncFiles/missing.msi?packageId={id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/SyncFiles/setup.msi?packageId=none")).StatusCode);

        // The client's manifest holds same.exe as the server has it and app.exe in another build.
        var request = new
        {
            Hostname = "pc-1",
            PackageId = id,
            Manifest = new[] { Live("same.exe", "same"), Live("app.exe", "app v1") }
        };
        using var compare = await http.PostAsync("/SyncFiles/CompareManifest",
            new StringContent(JsonSerializer.Serialize(request, JsonOptions.Default), System.Text.Encoding.UTF8, "application/json"));
        compare.EnsureSuccessStatusCode();
        var answer = JsonDocument.Parse(await compare.Content.ReadAsStringAsync()).RootElement.GetProperty("filesToDownload")
            .Deserialize<List<SendFileMessage>>(JsonOptions.Default)!;
        var file = Assert.Single(answer);
        Assert.Equal(("app.exe", "bin"), (file.FileName, file.FileLocation));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("app v2"u8)), file.FileHash);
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
        var client = new HttpClientService(new HttpClient());

        Assert.True(await client.PostStatusAsync(host.BaseUrl + "/StatusReport/Send", report));
        Assert.True(await client.PostStatusAsync(host.BaseUrl + "/StatusReport/Send", report));   // a resend
        Assert.Equal(["p1", "p2"], host.Query<string>($"SELECT packageid FROM \"ClientHistories\" WHERE hostname = '{host1}' ORDER BY packageid"));
    }

    [Fact]
    public async Task WuInventoryIsStoredAndAnsweredPolicyPendingWhileWuIsSuppressed()
    {
        var name = "wu-" + Guid.NewGuid().ToString("N")[..8];
        var inventory = new WuHostInventory { Hostname = name + ".fleet.local", ObservedAt = DateTimeOffset.UtcNow, CurrentBuild = 26100, AgentVersion = "3.0.1" };
        using var http = host.Client();
        using var answer = await http.PostAsync("/Wu/Inventory",
            new StringContent(JsonSerializer.Serialize(inventory, JsonOptions.Default), System.Text.Encoding.UTF8, "application/json"));

        // What WuServerClient reads: 503 with wu_policy_pending (PolicyPending), the WU header, and no
        // wu-* capability, since the self-check suppressed wu-inventory-v1 (policy_root_mismatch).
        Assert.Equal(HttpStatusCode.ServiceUnavailable, answer.StatusCode);
        Assert.Equal("wu_policy_pending", JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
        Assert.NotNull(answer.Headers.RetryAfter?.Delta);
        Assert.Equal("1", Assert.Single(answer.Headers.GetValues("AlbetroPmWu")));
        Assert.DoesNotContain("wu-", string.Join(",", answer.Headers.GetValues("AlbetroPmCapabilities")));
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

    private static async Task<T> Json<T>(HttpClient http, string url) =>
        JsonSerializer.Deserialize<T>(await http.GetStringAsync(url), JsonOptions.Default)!;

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
