using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.WindowsUpdate;
using Patch.Management.EFCore.WindowsUpdate;
using Patch.Management.Server.WindowsUpdate;

namespace Patch.Management.Server.Controllers;

/// <summary>
/// <c>POST /Wu/Inventory</c>: a client's Windows Update inventory. It is stored per host (newest
/// observation wins; the cloud upload picks up what changed), then answered from the policy the
/// server holds: without an accepted policy the client is told <c>wu_policy_pending</c> and comes
/// back later.
/// </summary>
[ApiController]
[Route("Wu")]
public sealed class WuController(WuDbReadyState ready, IWuHostInventoryRepository inventories, IWuPolicyRepository policies,
    TimeProvider time, ILogger<WuController> logger) : ControllerBase
{
    /// <summary>The most hosts whose inventory the server keeps.</summary>
    internal const int MaxHosts = 10_000;

    private const string RetryAfterSeconds = "300";

    [HttpPost("Inventory")]
    public async Task<IActionResult> Inventory(WuHostInventory inventory, CancellationToken ct)
    {
        if (!ready.IsReady)
            return Unavailable("wu_unavailable");
        if (WuHostname.Normalize(inventory.Hostname) is not { } hostname)
            return BadRequest(new { error = "hostname" });

        var now = time.GetUtcNow();
        var json = JsonSerializer.Serialize(inventory, Core.Json.JsonOptions.Default);
        var outcome = await inventories.UpsertAsync(new WuHostInventoryRecord
        {
            hostname = hostname,
            json = json,
            hash = Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json))),
            observed_at = inventory.ObservedAt == default ? now : inventory.ObservedAt,
            capabilities = inventory.AgentCapabilities,
            version = inventory.AgentVersion,
            updated_at = now,
        }, MaxHosts, ct);
        if (outcome == WuUpsertOutcome.Full)
        {
            logger.LogWarning("WU inventory of {Host} not kept: {Max} hosts are stored", hostname, MaxHosts);
            return Unavailable("wu_inventory_full");
        }

        var policy = await policies.LoadAsync(ct);
        if (policy?.json is null)
            return Unavailable("wu_policy_pending");
        // The assignment from an accepted policy belongs to the WU policy engine, which is not in
        // this build (README, "Not yet in the build").
        return Unavailable("wu_assignment_unavailable");
    }

    private ObjectResult Unavailable(string error)
    {
        Response.Headers.RetryAfter = RetryAfterSeconds;
        return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error });
    }
}
