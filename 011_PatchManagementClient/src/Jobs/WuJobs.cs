using Microsoft.Extensions.Logging;
using Patch.Management.Client.WindowsUpdate;
using Patch.Management.Core.Helpers.Endpoint;
using Quartz;

namespace Patch.Management.Client.Jobs;

/// <summary>The Windows Update run (<see cref="WuAgent.RunAsync"/>): inventory, policy, install, restart.</summary>
[DisallowConcurrentExecution]
public sealed class WuJob(WuAgent agent, ILogger<WuJob> logger) : IJob
{
    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            await agent.RunAsync(context.CancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Windows Update run failed");
        }
    }
}

/// <summary>The restarts between two runs (<see cref="WuRebootCoordinator.RunAsync"/>): countdowns come due by the minute.</summary>
[DisallowConcurrentExecution]
public sealed class WuRebootJob(WuRebootCoordinator coordinator, IServerEndpointStore endpoints, ILogger<WuRebootJob> logger) : IJob
{
    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            // The server's address as last known (pinned, else cached); nothing is asked on the network here.
            var pin = endpoints.GetNetworkIp();
            var serverIp = string.IsNullOrWhiteSpace(pin) ? endpoints.GetServerIp() : pin;
            await coordinator.RunAsync(string.IsNullOrWhiteSpace(serverIp) ? null : serverIp, null, context.CancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Windows Update restart pass failed");
        }
    }
}
