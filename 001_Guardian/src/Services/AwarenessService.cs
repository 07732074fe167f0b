/*
 * Reads awareness exam results from the server client. GetResultsAsync asks without refresh, while
 * SyncAsync first triggers an exam sync and then reads again with refresh set.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Models.Awareness;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public class AwarenessService : IAwarenessService
{
    private readonly IServerServiceClient _client;

    public AwarenessService(IServerServiceClient client)
    {
        _client = client;
    }

    public Task<List<AwarenessData>> GetResultsAsync(CancellationToken cancellationToken) =>
        _client.GetAwarenessDataAsync(refresh: false, cancellationToken);

    public async Task<List<AwarenessData>> SyncAsync(CancellationToken cancellationToken)
    {
        await _client.SyncAwarenessExamsAsync(cancellationToken).ConfigureAwait(false);
        // This read starts only after the sync call has completed, and it passes refresh: true.
        return await _client.GetAwarenessDataAsync(refresh: true, cancellationToken).ConfigureAwait(false);
    }
}
