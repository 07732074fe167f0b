/*
 * Transfer byte accounting keyed by day, content hash, direction and bearer, plus daily WAN-byte
 * and active-time stats. Counters are summed over day ranges, then sealed in limited batches.
 * Unsynced counters are read, then marked synced or dead-lettered by report UID and purged by
 * cutoff.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Patch.Management.EFCore.WindowsUpdate
{
    public interface IWuTransferRepository
    {
        /// <summary>Upsert one hourly tuple: unseen add, seen replace (observations carry full running cumulatives).</summary>
        Task AddAsync(DateOnly day, string sha256, string direction, string bearer, long bytes, DateTimeOffset now, CancellationToken ct = default);
        Task AddStatAsync(DateOnly day, long wanBytes, long activeMs, CancellationToken ct = default);
        Task<long> SumAsync(string direction, DateOnly from, DateOnly to, IReadOnlyCollection<string> sha256 = null, CancellationToken ct = default);
        /// <summary>
        /// Returns a named tuple of WanBytes and ActiveMs counted from the given day, with no end
        /// day.
        /// </summary>
        Task<(long WanBytes, long ActiveMs)> GetStatsAsync(DateOnly from, CancellationToken ct = default);
        Task<int> SealAsync(int limit, DateTimeOffset now, CancellationToken ct = default);
        Task<IReadOnlyList<WuTransferCounter>> GetUnsyncedAsync(int limit, CancellationToken ct = default);
        Task<int> MarkSyncedAsync(IReadOnlyCollection<Guid> reportUids, DateTimeOffset now, CancellationToken ct = default);
        Task<int> DeadLetterAsync(IReadOnlyCollection<Guid> reportUids, string reason, CancellationToken ct = default);
        Task<WuOutboxStats> GetOutboxStatsAsync(CancellationToken ct = default);
        Task<int> PurgeAsync(DateTimeOffset cutoff, CancellationToken ct = default);
    }
}
