/*
 * Sends per-computer actions to the server client and turns a full-scan request for the local
 * machine into a FullScanRequest outcome. Log collection falls back from the computer-id action to
 * a hostname-based trigger when the id is empty or the server answers NotFound. Starting a full
 * scan first tries the computer found in the current list, then tries once more with a refreshed
 * list, and skips that retry when the refreshed id is the same as the first.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Models.Computers;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public class ComputerActionsService : IComputerActionsService
{
    private readonly IServerServiceClient _client;
    private readonly IComputersService _computers;

    public ComputerActionsService(IServerServiceClient client, IComputersService computers)
    {
        _client = client;
        _computers = computers;
    }

    public Task<GuiActionResult> UpdateAsync(string computerId, CancellationToken cancellationToken = default)
    {
        return _client.PostComputerActionAsync(computerId, "update", cancellationToken);
    }

    public Task<GuiActionResult> ScanAsync(string computerId, CancellationToken cancellationToken = default)
    {
        return _client.PostComputerActionAsync(computerId, "scan", cancellationToken);
    }

    public async Task<GuiActionResult> CollectLogsAsync(string computerId, string hostname, CancellationToken cancellationToken = default)
    {
        // An empty or null id skips the server call and counts as NotFound, so the hostname
        // fallback below runs.
        var result = string.IsNullOrEmpty(computerId)
            ? GuiActionResult.NotFound
            : await _client.PostComputerActionAsync(computerId, "collect-logs", cancellationToken).ConfigureAwait(false);

        // Only NotFound leads to the hostname trigger: a true from it becomes Accepted, a false
        // keeps NotFound, and any other result from the id action is returned as is.
        if (result == GuiActionResult.NotFound)
            result = await _client.TriggerLogCollectionAsync(hostname, cancellationToken).ConfigureAwait(false)
                ? GuiActionResult.Accepted
                : result;

        return result;
    }

    public async Task<FullScanRequest> StartFullScanAsync(CancellationToken cancellationToken = default)
    {
        // The first lookup uses the list as currently held, without asking for a refresh.
        var self = await _computers.FindThisComputerAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

        if (self?.Id is { } id)
        {
            var result = await ScanAsync(id, cancellationToken).ConfigureAwait(false);

            // NotFound can mean the id from the current list is out of date, so only that result
            // goes on to the refreshed lookup.
            if (result != GuiActionResult.NotFound)
                return Outcome(result);
        }

        var forced = await _computers.FindThisComputerAsync(refresh: true, cancellationToken: cancellationToken).ConfigureAwait(false);

        // Retrying with the same id would get the same answer, so no match or an unchanged id ends
        // as NotListed. Example: first id "a" gives NotFound; a refreshed id "a" gives NotListed,
        // while a refreshed id "b" is scanned.
        if (forced?.Id is not { } forcedId || forcedId == self?.Id)
            return FullScanRequest.NotListed;

        return Outcome(await ScanAsync(forcedId, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Accepted becomes Started, NotFound becomes NotListed, and any other result becomes Rejected.
    /// </summary>
    private static FullScanRequest Outcome(GuiActionResult result) => result switch
    {
        GuiActionResult.Accepted => FullScanRequest.Started,
        GuiActionResult.NotFound => FullScanRequest.NotListed,
        _ => FullScanRequest.Rejected
    };
}
