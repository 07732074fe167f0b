using Microsoft.Extensions.Logging;
using Patch.Management.Client.Processors;
using Patch.Management.Client.Processors.Interfaces;
using Quartz;

namespace Patch.Management.Client.Jobs;

/// <summary>The package sync (<see cref="IClientSyncFilesProcessor.SyncPackages"/>); a run never overlaps the last one.</summary>
[DisallowConcurrentExecution]
public sealed class PackageSyncJob(IClientSyncFilesProcessor processor, ILogger<PackageSyncJob> logger) : IJob
{
    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            await processor.SyncPackages();
        }
        catch (Exception ex)
        {
            // The sync runs again at its next turn.
            logger.LogError(ex, "Package sync failed");
        }
    }
}

/// <summary>The tray watchdog (<see cref="SystemTrayLauncher.Validate"/>).</summary>
[DisallowConcurrentExecution]
public sealed class SystemTrayJob(SystemTrayLauncher launcher) : IJob
{
    public Task Execute(IJobExecutionContext context)
    {
        launcher.Validate();
        return Task.CompletedTask;
    }
}
