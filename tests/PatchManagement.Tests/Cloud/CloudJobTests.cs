using Microsoft.Extensions.DependencyInjection;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Capabilities;
using Patch.Management.Core.Enums;
using Patch.Management.Core.Ingest;
using Patch.Management.Core.Models.Api;
using Patch.Management.Core.Models.Clientdata;
using Patch.Management.Core.Reboot;
using Patch.Management.EFCore.Services.Interface;
using Patch.Management.EFCore.WindowsUpdate;
using Patch.Management.Server.Jobs;
using Patch.Management.Server.Timing;
using Quartz;

namespace PatchManagement.Tests.Cloud;

/// <summary>Each scheduled cloud job of the PM server, run through the real host's scheduler against the cloud stand-in.</summary>
[Collection(CloudCollection.Name)]
public sealed class CloudJobTests(CloudHost host)
{
    private T Service<T>() where T : notnull => host.Services.GetRequiredService<T>();

    [Fact]
    public async Task PackageSyncFillsTheCatalogueAndThePackageFilesFromTheCloud()
    {
        Assert.Null(await host.RunJobAsync(ServerTimings.PackageSyncJob));

        Assert.Equal(["Demo"], host.Query<string>("SELECT name FROM \"Packages\" WHERE package_id = 'demo' AND is_active"));
        Assert.Equal("setup.exe", Assert.Single((await Service<IPackagesService>().Find("demo"))!.archive_contents!).filename);
        Assert.Equal(CloudHost.Setup, File.ReadAllBytes(Path.Combine(host.StoreFolder, "data", "demo", "setup.exe")));
        Assert.Contains("\"demo\"", host.Cloud.Received("/package-database")[^1].Body);
    }

    [Fact]
    public async Task AuthorizeFetchesTheLanKeysWhenTheCloudNamesAnotherVersion()
    {
        host.Cloud.SetLanKeys(CloudHost.LanKeys(4));
        Assert.Null(await host.RunJobAsync(ServerTimings.AuthorizeJob));

        Assert.Equal(4, Service<ILanKeyStore>().Load(out _)!.Version);
        Assert.Equal(CloudHost.Secret, host.Cloud.Received("/authorize")[^1].Secret);
    }

    [Fact]
    public async Task AChangedClientIsUploadedToTheCloud()
    {
        Assert.True(Service<IIngestQueue<ClientData>>().TryEnqueue(new ClientData { Hostname = "pc-upload", Os = "OsClient", Architecture = "x64" }));

        // The check-in is stored, and the change kicks the upload job.
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (!host.Cloud.Received("/client-data").Any(r => r.Body.Contains("pc-upload")))
            await Task.Delay(200, wait.Token);
    }

    [Fact]
    public async Task PackageResultsAreUploadedAndMarkedSynced()
    {
        var result = Guid.NewGuid();
        Assert.True(await Service<IClientHistoryService>().Save(new ClientResult
        {
            Id = "demo", Hostname = "pc-status", PackageName = "Demo", Result = StatusResult.Success, TimeStamp = DateTime.UtcNow, ResultId = result,
        }));
        Assert.Null(await host.RunJobAsync(ServerTimings.PackageStatusUploadJob));

        Assert.Contains(result.ToString(), host.Cloud.Received("/package/demo/status")[^1].Body);
        Assert.Equal([true], host.Query<bool>($"SELECT is_synced FROM \"ClientHistories\" WHERE result_id = '{result}'"));
    }

    [Fact]
    public async Task RebootStatesAreRelayedAndLeaveTheQueue()
    {
        Assert.Null(await host.RunJobAsync(ServerTimings.AuthorizeJob));
        var outbox = Service<RebootStateOutbox>();
        outbox.Add([new PmRebootStateReport { ActionUid = "restart-1", Hostname = "pc-reboot", State = "countdown", ReportSeq = 1 }]);

        Assert.Null(await host.RunJobAsync(ServerTimings.RebootStateRelayJob));
        Assert.Contains("restart-1", host.Cloud.Received("/reboot-requests/states")[^1].Body);
        Assert.Equal(0, outbox.Count);
    }

    [Fact]
    public async Task WhileWuIsSuppressedTheWuJobsSendNothing()
    {
        host.Cloud.SetPolicy("""{"policy_etag":"p1","site_ref":"site-1","global_disabled":false,"policy":{"enabled":true}}""");
        await Service<IWuHostInventoryRepository>().UpsertAsync(new WuHostInventoryRecord
        {
            hostname = "pc-wu", json = "{}", hash = "h1", observed_at = DateTimeOffset.UtcNow, updated_at = DateTimeOffset.UtcNow,
        }, 100);
        await Service<IWuEventRepository>().AddAsync([new WuEventRecord
        {
            event_uid = Guid.NewGuid(), hostname = "pc-wu", release_id = 1, event_type = "install", result = "ok", json = "{}",
            logged_at = DateTimeOffset.UtcNow, received_at = DateTimeOffset.UtcNow,
        }]);

        foreach (var job in new[] { ServerTimings.WuPolicyJob, ServerTimings.WuInventoryUploadJob, ServerTimings.WuContentStateJob, ServerTimings.WuEventUploadJob })
            Assert.Null(await host.RunJobAsync(job));

        Assert.Equal("policy_root_mismatch", Service<ICapabilityProvider>().SuppressedReason(PmCapabilities.WuInventory));
        Assert.DoesNotContain(host.Cloud.All(), r => r.Path.StartsWith("/wu/", StringComparison.Ordinal));
        Assert.Empty(host.Query<string>("SELECT etag FROM \"WuPolicy\""));
        Assert.Equal([false], host.Query<bool>("SELECT synced FROM \"WuHostInventory\" WHERE hostname = 'pc-wu'"));
        Assert.Equal(1, await Service<IWuEventRepository>().CountPendingAsync());
    }

    [Fact]
    public async Task ARefusedCloudFailsTheRunAndSchedulesItsRetry()
    {
        host.Cloud.Revoke(CloudHost.Secret);
        try
        {
            var failure = await host.RunJobAsync(ServerTimings.PackageSyncJob);

            Assert.Contains("package catalogue could not be read", failure!.Message);
            var scheduler = await Service<ISchedulerFactory>().GetScheduler();
            var retry = await scheduler.GetTrigger(CloudJob.RetryTrigger(ServerTimings.PackageSyncJob));
            Assert.InRange(retry!.GetNextFireTimeUtc()!.Value, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(2));
        }
        finally
        {
            host.Cloud.Authorize(CloudHost.Secret);
        }
    }
}
