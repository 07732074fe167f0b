using Microsoft.Extensions.DependencyInjection;
using Patch.Management.Core.Reboot;
using Patch.Management.Core.WindowsUpdate;
using Patch.Management.EFCore.Clients;
using Patch.Management.EFCore.Clients.Interface;
using Patch.Management.Server.Auth;
using Patch.Management.Server.Backup;
using Patch.Management.Server.Cloud;
using Patch.Management.Server.Processors;
using Patch.Management.Server.Reboot;
using Patch.Management.Server.Timing;
using Patch.Management.Server.WindowsUpdate;

namespace Patch.Management.Server.Jobs;

public static class CloudJobRegistration
{
    /// <summary>
    /// The cloud jobs with what they run: the platform client (013's <see cref="ApiWebClientService"/>),
    /// the LAN key sync, the package files, the reboot state relay, and the WU plane (its client, the
    /// policy row, the content cache in <c>&lt;store folder&gt;/wu</c>, the senders); each job on its interval.
    /// </summary>
    public static IServiceCollection AddCloudJobs(this IServiceCollection services, string storeFolder)
    {
        services.AddSingleton<IApiWebClientService, ApiWebClientService>();
        services.AddSingleton<CloudBodyEncoding>();
        services.AddSingleton<PollHints>();
        services.AddSingleton<LanKeySyncService>();
        services.AddSingleton<PackageFileFetcher>();
        services.AddSingleton<RebootStateOutbox>();
        services.AddSingleton<RebootStateRelay>();

        // A policy is taken only with an envelope signed under the pinned roots.
        services.AddSingleton(WuPolicyTrust.Default);
        services.AddSingleton<WuServerState>();
        services.AddSingleton<IWuCloudEndpoint, WuCloudEndpoint>();
        services.AddSingleton<IWuApiClient, WuApiClient>();
        services.AddSingleton<WuClock>();
        services.AddSingleton<WuDownloaderStatus>();
        services.AddSingleton(sp => new WuContentStore(Path.Combine(storeFolder, "wu"), sp.GetRequiredService<IBackupDisk>()));
        services.AddSingleton<WuPolicySync>();
        services.AddSingleton<WuInventoryUploader>();
        services.AddSingleton<WuContentStateReporter>();
        services.AddSingleton<WuEventUploader>();

        Job<AuthorizeJob>(services, ServerTimings.AuthorizeJob, ServerTimings.AuthorizeInterval);
        Job<PackageSyncJob>(services, ServerTimings.PackageSyncJob, ServerTimings.PackageSyncInterval);
        Job<PackageStatusUploadJob>(services, ServerTimings.PackageStatusUploadJob, ServerTimings.PackageStatusUploadInterval);
        Job<ClientDataUploadJob>(services, ServerTimings.ClientDataUploadJob, ServerTimings.ClientDataUploadInterval);
        Job<RebootStateRelayJob>(services, ServerTimings.RebootStateRelayJob, ServerTimings.RebootStateRelayInterval);
        Job<WuPolicyJob>(services, ServerTimings.WuPolicyJob, ServerTimings.WuPolicyInterval);
        Job<WuInventoryUploadJob>(services, ServerTimings.WuInventoryUploadJob, ServerTimings.WuInventoryUploadInterval);
        Job<WuContentStateJob>(services, ServerTimings.WuContentStateJob, ServerTimings.WuContentStateInterval);
        Job<WuEventUploadJob>(services, ServerTimings.WuEventUploadJob, ServerTimings.WuEventUploadInterval);
        return services;
    }

    private static void Job<T>(IServiceCollection services, Quartz.JobKey key, TimeSpan interval) where T : CloudJob =>
        services.AddSingleton(new ServerJob(key, typeof(T), interval));
}
