using Microsoft.Extensions.Logging;
using Patch.Management.Client.Backup.Engine;
using Patch.Management.Client.Backup.Restore;
using Patch.Management.Client.Processors.Interfaces;
using Quartz;

namespace Patch.Management.Client.Jobs;

/// <summary>
/// A backup run (<see cref="BackupCoordinator.RunAsync"/>): the reconcile pass when it is due, the
/// ordinary run otherwise. A kicked run (BK_SYNC_NOW) does not wait for the policy's interval.
/// </summary>
[DisallowConcurrentExecution]
public sealed class BackupRunJob(BackupCoordinator coordinator, ILogger<BackupRunJob> logger) : IJob
{
    /// <summary>How often the run is offered; the policy's interval decides when transfers go.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    public async Task Execute(IJobExecutionContext context)
    {
        // A kick is a one-off trigger beside the job's own repeating one.
        var kicked = context.Trigger is ISimpleTrigger { RepeatCount: 0 };
        try
        {
            if (await coordinator.RunAsync(BackupRunKind.Reconcile, kicked, context.CancellationToken) == BackupRunStatus.NotDue)
                await coordinator.RunAsync(BackupRunKind.Run, kicked, context.CancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Backup run failed");
        }
    }
}

/// <summary>Whether the PM server has backup routes, this device's enrollment, and the policy in force.</summary>
[DisallowConcurrentExecution]
public sealed class BackupProbeJob(IServerApiClient serverApi, BackupEnrollment enrollment, BackupCoordinator coordinator,
    ILogger<BackupProbeJob> logger) : IJob
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            var serverIp = await serverApi.ResolveServerIpAsync(context.CancellationToken);
            if (string.IsNullOrWhiteSpace(serverIp))
                return;
            await enrollment.ProbeAsync(serverIp, context.CancellationToken);
            await coordinator.RefreshPolicyAsync(context.CancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Backup probe failed");
        }
    }
}

/// <summary>The restores: the operator's new requests, the queued restores, then what became of the operator's.</summary>
[DisallowConcurrentExecution]
public sealed class BackupRestoreJob(BackupActivation activation, BackupOperatorRestores operators, BackupRestoreEngine restores,
    ILogger<BackupRestoreJob> logger) : IJob
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    public async Task Execute(IJobExecutionContext context)
    {
        // A device whose backup is off opens no index.
        if (activation.State != BackupActivationState.Active)
            return;
        try
        {
            await operators.PollAsync(context.CancellationToken);
            await restores.RunQueuedAsync(context.CancellationToken);
            await operators.SyncAsync(context.CancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Backup restores failed");
        }
    }
}
