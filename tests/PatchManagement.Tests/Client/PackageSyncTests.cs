using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using Patch.Management.Client.Processors;
using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Client.Timing;
using Patch.Management.Core.Enums;
using Patch.Management.Core.Models;
using Patch.Management.Core.Models.Api;
using Patch.Management.Core.Models.Api.PackageDetails;
using Patch.Management.EFCore.Models;
using Patch.Management.EFCore.Services.Interface;

namespace PatchManagement.Tests.Client;

/// <summary>
/// The package sync job of the running client against the running server: a package the server
/// holds, its installer a script this test provides, downloaded, run, synced and reported.
/// </summary>
[Collection(PmClientCollection.Name)]
public sealed class PackageSyncTests(PmClientHost client)
{
    // One package id for every test, so the client's pause between two packages' installers never applies.
    private const string Id = "acme-tool";
    private const string VersionKey = @"SOFTWARE\Acme\Tool\DisplayVersion";
    private const string Installer = "#!/bin/sh\necho \"$1\" > \"$2\"\nexit $3\n";

    private string InstallFolder => Path.Combine(client.Folder, "acme");
    private T Server<T>() where T : notnull => client.Server.Services.GetRequiredService<T>();

    [Fact]
    public async Task PackageIsDownloadedCheckedInstalledSyncedAndReported()
    {
        var since = DateTime.UtcNow;
        await Offer(exitCode: 0, new Command { order = 2, action = "sync update" },
            new Command { order = 3, action = "set registry", file = VersionKey, attributes = "{VERSION}" });

        await client.RunJob(ClientTimings.PackageSyncJob);

        Assert.Equal("1.0\n", File.ReadAllText(Path.Combine(InstallFolder, "installed.txt")));
        Assert.Equal("acme build 2", File.ReadAllText(Path.Combine(InstallFolder, "acme.exe")));
        Assert.Equal("1.0", client.Registry.GetRegistryValue(VersionKey));
        var reported = Assert.Single(await Reported(since));
        Assert.Equal((StatusResult.Success, Dns.GetHostName()), (reported.result, reported.hostname));
        Assert.Equal(PackageStatus.AlreadyInstalled, Activity());

        // Installed now: the next sync passes the completion check and runs no step.
        File.Delete(Path.Combine(InstallFolder, "installed.txt"));
        await client.RunJob(ClientTimings.PackageSyncJob);
        Assert.False(File.Exists(Path.Combine(InstallFolder, "installed.txt")));
        Assert.StartsWith("Completion Check passed", (await Reported(since)).MaxBy(h => h.timestamp)!.reason);
    }

    [Fact]
    public async Task FailingStepStopsThePackageAndIsReportedAsFailed()
    {
        var since = DateTime.UtcNow;
        await Offer(exitCode: 3, new Command { order = 2, action = "set registry", file = VersionKey, attributes = "{VERSION}" });

        await client.RunJob(ClientTimings.PackageSyncJob);

        var reported = Assert.Single(await Reported(since));
        Assert.Equal(StatusResult.Fail, reported.result);
        Assert.Equal("start extracted executable exit 3 is not a listed success code", reported.reason);
        Assert.Equal("0.9", client.Registry.GetRegistryValue(VersionKey));
        Assert.Equal(PackageStatus.Failed, Activity());
    }

    [Fact]
    public async Task FileThatFailsItsHashIsNotRunAndThePackageIsReportedAsFailed()
    {
        var since = DateTime.UtcNow;
        await Offer(exitCode: 0, new Command { order = 2, action = "set registry", file = VersionKey, attributes = "{VERSION}" });
        var package = (await Server<IPackagesService>().Find(Id))!;
        package.archive_contents![0].filesha256 = new string('0', 64);
        Assert.True(await Server<IPackagesService>().Upsert(package));

        // The client's package sync on a clock of its own, moved past the waits between its ten downloads.
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var sync = ActivatorUtilities.CreateInstance<ClientSyncFilesProcessor>(client.Host.Services, clock).SyncPackages();
        while (await Task.WhenAny(sync, Task.Delay(100)) != sync)
            clock.Advance(ClientTimings.DownloadBackoff.Cap);
        await sync;

        var reported = Assert.Single(await Reported(since));
        Assert.Equal(StatusResult.Fail, reported.result);
        Assert.EndsWith("install.sh does not exist. Skipping the current process.", reported.reason);
        Assert.Equal("0.9", client.Registry.GetRegistryValue(VersionKey));
    }

    [Fact]
    public async Task InstallRunsOnAHostWithoutTheRegistryValue()
    {
        var since = DateTime.UtcNow;
        await Offer(exitCode: 0, new Command { order = 2, action = "set registry", file = VersionKey, attributes = "{VERSION}" });
        client.Registry.DeleteValue(VersionKey);

        await client.RunJob(ClientTimings.PackageSyncJob);

        // The steps ran: the last one set the value.
        Assert.Equal(StatusResult.Success, Assert.Single(await Reported(since)).result);
        Assert.Equal("1.0", client.Registry.GetRegistryValue(VersionKey));
    }

    // The package on the server: its installer (run with the version, a file to write and an exit
    // code), a program the "sync update" step brings into the install folder, and the given steps
    // after the installer; installed at version 0.9 on the client.
    private async Task Offer(int exitCode, params Command[] steps)
    {
        var files = Path.Combine(client.Server.StoreFolder, "data", Id);
        Directory.CreateDirectory(files);
        File.WriteAllText(Path.Combine(files, "install.sh"), Installer);
        File.WriteAllText(Path.Combine(files, "acme.exe"), "acme build 2");
        client.Registry.SetRegistryValue(VersionKey, "0.9");
        Assert.True(await Server<IPackagesService>().Upsert(new PackageDetailsData
        {
            id = Id,
            name = "Acme Tool",
            version = "1.0",
            package_type = "exe",
            active = true,
            details = new Details
            {
                InstallFolder = InstallFolder,
                EligibleVersions = ["*"],
                StopOnFailure = true,
                CompletionChecks = [new CompletionCheck { checkType = "registry", key = VersionKey, expectedValue = "1.0" }],
            },
            archive_contents = [new ArchiveContent
            {
                filename = "install.sh",
                filesha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(files, "install.sh")))),
            }],
            install_steps =
            [
                new Command
                {
                    order = 1, action = "start extracted executable", file = "install.sh",
                    attributes = "{VERSION} {INSTALL_FOLDER}/installed.txt " + exitCode, successExitCodes = [0],
                },
                .. steps,
            ],
            clients = new Clients { install = new Host { client = true } },
        }));
    }

    private async Task<List<ClientHistory>> Reported(DateTime since) =>
        (await Server<IClientHistoryService>().GetAll()).Where(h => h.packageid == Id && h.timestamp >= since).ToList();

    private PackageStatus Activity() =>
        client.Get<IPackageActivityStore>().Snapshot().Single(a => a.Id == Id).Status;
}
