/*
 * Store for Windows Update event records, which are inserted at least once and read as pending
 * batches. Each record is then marked synced by UID, or dead-lettered one at a time. The store
 * also counts attempts per host and release and purges records by cutoff.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Patch.Management.EFCore.WindowsUpdate
{
    public interface IWuEventRepository
    {
        /// <summary>Insert rows; UID collisions are conflict-ignored (at-least-once). The returned UIDs are the rows actually inserted.</summary>
        Task<IReadOnlyCollection<Guid>> AddAsync(IReadOnlyList<WuEventRecord> events, CancellationToken ct = default);
        Task<int> CountPendingAsync(CancellationToken ct = default);
        /// <summary>
        /// limit caps the batch size, and the UIDs of the records returned are what MarkSyncedAsync
        /// later takes.
        /// </summary>
        Task<IReadOnlyList<WuEventRecord>> GetPendingAsync(int limit, CancellationToken ct = default);
        Task MarkSyncedAsync(IReadOnlyCollection<Guid> uids, DateTimeOffset at, CancellationToken ct = default);
        Task MarkDeadLetterAsync(Guid uid, string reason, CancellationToken ct = default);
        Task<int> CountAttemptsAsync(string hostname, long releaseId, CancellationToken ct = default);
        Task<int> PurgeAsync(DateTimeOffset cutoff, CancellationToken ct = default);
    }
}
