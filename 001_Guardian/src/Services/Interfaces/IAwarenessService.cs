/*
 * Awareness results, as read or after a sync; both calls require a token, with no default.
 */
using Guardian.Models.Awareness;

namespace Guardian.Services.Interfaces
{
    public interface IAwarenessService
    {
        Task<List<AwarenessData>> GetResultsAsync(CancellationToken cancellationToken);

        Task<List<AwarenessData>> SyncAsync(CancellationToken cancellationToken);
    }
}
