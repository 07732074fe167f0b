using Microsoft.Extensions.Logging.Abstractions;
using Patch.Management.Core.Models.Api;
using Patch.Management.Core.Models.Api.PackageDetails;
using Patch.Management.EFCore.Repositories;
using Patch.Management.EFCore.Services;

namespace PatchManagement.Tests;

public sealed class PackagesTests : IDisposable
{
    private readonly PmDatabase _db = new();
    private readonly PackagesService _service;

    public PackagesTests() => _service = new PackagesService(
        new PackagesRepository(_db.Services, NullLogger<PackagesRepository>.Instance), NullLogger<PackagesService>.Instance);

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task CataloguePackageIsStoredOnceAndReadBackWhole()
    {
        Assert.True(await _service.Upsert(Package("7-zip", "23.01", active: true)));
        Assert.True(await _service.Upsert(Package("7-zip", "24.08", active: true)));
        Assert.True(await _service.Upsert(Package("old", "1.0", active: false)));

        var stored = await _service.Find("7-zip");
        Assert.Equal("24.08", stored.version);
        Assert.Equal(["https://a/1", "https://a/2"], stored.download_urls);
        Assert.Equal(@"C:\Program Files\7-Zip", stored.details.InstallFolder);
        Assert.Equal("file_version", Assert.Single(stored.details.CompletionChecks).checkType);
        Assert.Equal("start msiexec", Assert.Single(stored.install_steps).action);
        Assert.NotNull(stored.clients.install);
        // The portal's repeat of setup.msi without a URL is not stored.
        Assert.Equal(["setup.msi", "data.cab"], stored.archive_contents.Select(a => a.filename));
        Assert.Equal(2, (await _service.GetAll()).Count);
        Assert.Equal("7-zip", Assert.Single(await _service.GetAllActive()).id);

        await _service.Delete("7-zip");
        Assert.Null(await _service.Find("7-zip"));
    }

    [Fact]
    public void PortalEditRepeatsWithoutUrlAreDropped()
    {
        var package = new PackageDetailsData
        {
            archive_contents =
            [
                new() { filename = "a.msi" },                              // repeats a.msi below, which has a URL
                new() { filename = "b.cab", download_url = "https://b" },
                new() { filename = "A.MSI", download_url = "https://a" },
                new() { filename = "b.cab", download_url = "https://b2" }, // listed twice with URLs: both kept
                new() { filename = "c.txt" },
                new() { filename = "c.txt" },                              // repeats the earlier c.txt
            ]
        };

        Assert.Equal(2, PortalEditArtefacts.Remove(package));
        Assert.Equal(["b.cab", "A.MSI", "b.cab", "c.txt"], package.archive_contents.Select(a => a.filename));
    }

    private static PackageDetailsData Package(string id, string version, bool active) => new()
    {
        id = id,
        name = id,
        version = version,
        package_type = "msi",
        download_urls = ["https://a/1", "https://a/2"],
        details = new Details
        {
            InstallFolder = @"C:\Program Files\7-Zip",
            EligibleVersions = ["23.01"],
            CompletionChecks = [new CompletionCheck { checkType = "file_version", file = "7z.exe", expectedValue = version }]
        },
        archive_contents =
        [
            new() { filename = "setup.msi", filesha256 = "ab", download_url = "https://a/1" },
            new() { filename = "data.cab", filesha256 = "cd", download_url = "https://a/2" },
            new() { filename = "setup.msi", filesha256 = "ab" }
        ],
        install_steps = [new Command { order = 1, action = "start msiexec", file = "setup.msi", attributes = "/qn" }],
        update_steps = [],
        remove_steps = [],
        clients = new Clients { install = new Host(), update = new Host(), remove = new Host() },
        active = active,
        time_stamp = DateTime.UtcNow
    };
}
