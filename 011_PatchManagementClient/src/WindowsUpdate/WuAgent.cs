using System.Net;
using Microsoft.Extensions.Logging;
using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// One Windows Update run of the client: the host's inventory collected and posted to the PM server, the
/// assignment in its answer checked against the signed policy, native Windows Update set as that policy
/// says, the targeted release installed, and the restart it needs driven.
/// </summary>
public sealed class WuAgent(IServerApiClient serverApi, IWuServerClient server, WuInventoryCollector collector, WuClientStateStore clientStates,
    WuSignedPolicyCheck policy, WuNativeWuManagement native, WuInstallEngine engine, WuRebootCoordinator reboots,
    IRegistryHelper registry, IWuSystemProbe probe, TimeProvider time, ILogger<WuAgent> logger)
{
    // A server without Windows Update is asked again only after the dormant probe interval.
    private DateTimeOffset _quietUntil;

    public async Task RunAsync(CancellationToken ct)
    {
        var serverIp = await serverApi.ResolveServerIpAsync(ct);
        var hostname = Dns.GetHostName();
        WuAssignmentResponse? assignment = null;
        await clientStates.Lock.WaitAsync(ct);
        try
        {
            var state = clientStates.Load();
            var inventory = collector.Collect(hostname, serverIp, state);
            // The collect moved the restart clocks on; they must survive to the next inventory.
            clientStates.Save(state);
            if (serverIp is not null && time.GetUtcNow() >= _quietUntil)
            {
                var answer = await server.PostInventoryAsync(serverIp, inventory, ct);
                logger.LogInformation("WU inventory posted to {ServerIp}: {Outcome}", serverIp, answer.Outcome);
                if (answer is { Outcome: WuLanOutcome.Accepted, Response: { } response })
                {
                    state.Collect = response;
                    clientStates.Save(state);
                    assignment = response.Assignment;
                }
                else if (answer.Outcome is WuLanOutcome.EndpointAbsent or WuLanOutcome.WrongUpdateHost or WuLanOutcome.ClientNotCapable)
                {
                    _quietUntil = time.GetUtcNow() + WuInstallLimits.DormantProbe;
                }
            }
        }
        finally
        {
            clientStates.Lock.Release();
        }
        await ActAsync(assignment, serverIp, hostname, ct);
    }

    /// <summary>What the server's assignment (null: none this run) makes the host do.</summary>
    public async Task ActAsync(WuAssignmentResponse? assignment, string? serverIp, string hostname, CancellationToken ct)
    {
        if (assignment is not null && !await VerifyAsync(assignment, serverIp, hostname, ct))
            assignment = null;
        if (assignment?.SignedPolicyVerified == true)
            native.Apply(assignment.SuppressNativeWu);
        await engine.RunAsync(assignment, ct);
        await reboots.RunAsync(serverIp, assignment, ct);
    }

    /// <summary>
    /// The signed policy's check of the assignment. The roots are pinned, so an answer without a signed
    /// policy is refused as well as one whose policy fails its check.
    /// </summary>
    private async Task<bool> VerifyAsync(WuAssignmentResponse assignment, string? serverIp, string hostname, CancellationToken ct)
    {
        await clientStates.Lock.WaitAsync(ct);
        try
        {
            var state = clientStates.Load();
            var facts = WuInventoryCollector.LineFacts(registry, probe);
            var pmServer = WuInventoryCollector.RunsPmServer(registry, probe, serverIp);
            if (!policy.Apply(assignment, hostname, facts, pmServer, state.ServerSiteRef, out var problem))
            {
                logger.LogWarning("WU assignment refused: its signed policy is missing or failed the check ({Problem})", problem);
                return false;
            }
            if (assignment.SignedPolicyVerified && assignment.SiteRef is { } site && state.ServerSiteRef != site)
            {
                state.ServerSiteRef = site;
                clientStates.Save(state);
            }
            return true;
        }
        finally
        {
            clientStates.Lock.Release();
        }
    }
}
