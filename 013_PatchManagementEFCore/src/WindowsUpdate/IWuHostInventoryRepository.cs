/*
 * Per-host inventory store with a sync cycle: UpsertAsync stores a record under a host cap and
 * reports Stored, Stale or Full. Unsynced rows are read, sent and marked synced by
 * hostname-and-hash pairs, or flipped back to unsynced by hostname, and old observations are
 * purged by cutoff.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Patch.Management.EFCore.WindowsUpdate
{
    public interface IWuHostInventoryRepository
    {
        Task<WuUpsertOutcome> UpsertAsync(WuHostInventoryRecord record, int maxHosts, CancellationToken ct = default);
        Task<IReadOnlyList<WuHostInventoryRecord>> GetUnsyncedAsync(int limit, CancellationToken ct = default);
        /// <summary>
        /// Paging takes the hostname to continue after, a page size, and an observedSince floor.
        /// </summary>
        Task<IReadOnlyList<WuHostInventoryRecord>> GetPageAsync(string afterHostname, int limit, DateTimeOffset observedSince, CancellationToken ct = default);
        /// <summary>
        /// Matches on hostname and hash together, so only the inventory that was actually sent is
        /// marked synced.
        /// </summary>
        Task<int> MarkSyncedAsync(IReadOnlyCollection<(string hostname, string hash)> sent, CancellationToken ct = default);
        Task<int> MarkUnsyncedAsync(IReadOnlyCollection<string> hostnames, CancellationToken ct = default);
        Task<int> PurgeObservedBeforeAsync(DateTimeOffset cutoff, CancellationToken ct = default);
        Task<IReadOnlyList<WuHostLineFacts>> GetLineFactsAsync(DateTimeOffset observedSince, CancellationToken ct = default);
    }
}
