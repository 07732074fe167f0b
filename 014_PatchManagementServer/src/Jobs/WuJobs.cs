using Microsoft.Extensions.Logging;
using Patch.Management.Server.WindowsUpdate;

namespace Patch.Management.Server.Jobs;

/// <summary>
/// The WU cloud jobs. Each runs its stream's body; while the plane's gates are closed (WU suppressed,
/// not authorized, dormant, no policy) the body sends nothing. A call the cloud refused (401/403) or
/// that got no answer fails the run; a 429/503 is tried again when the cloud asked (the client kicks the
/// job), a route the cloud does not serve pauses the plane.
/// </summary>
public abstract class WuJob(ILogger logger) : CloudJob(logger)
{
    protected static void Ensure(WuApiStatus? status, string stream)
    {
        if (status is WuApiStatus.Unauthorized or WuApiStatus.TransientError)
            throw new CloudJobException($"WU {stream}: {status}");
    }
}

/// <summary>Pulls the WU policy (<see cref="WuPolicySync"/>).</summary>
public sealed class WuPolicyJob(WuPolicySync sync, ILogger<WuPolicyJob> logger) : WuJob(logger)
{
    protected override async Task RunAsync(CancellationToken ct) => Ensure(await sync.RunAsync(ct), "policy");
}

/// <summary>Uploads the hosts' WU inventories (<see cref="WuInventoryUploader"/>).</summary>
public sealed class WuInventoryUploadJob(WuInventoryUploader uploader, ILogger<WuInventoryUploadJob> logger) : WuJob(logger)
{
    protected override async Task RunAsync(CancellationToken ct) => Ensure(await uploader.RunAsync(ct), "inventory");
}

/// <summary>Reports the WU content cache and its transfer counters (<see cref="WuContentStateReporter"/>).</summary>
public sealed class WuContentStateJob(WuContentStateReporter reporter, ILogger<WuContentStateJob> logger) : WuJob(logger)
{
    protected override Task RunAsync(CancellationToken ct) => reporter.RunAsync(ct);
}

/// <summary>Uploads the hosts' WU events (<see cref="WuEventUploader"/>).</summary>
public sealed class WuEventUploadJob(WuEventUploader uploader, ILogger<WuEventUploadJob> logger) : WuJob(logger)
{
    protected override async Task RunAsync(CancellationToken ct) => Ensure(await uploader.RunAsync(ct), "events");
}
