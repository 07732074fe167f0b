/*
 * One assignment row per hostname, fetched and saved whole; PurgeAsync removes rows against a
 * cutoff time and returns an int.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Patch.Management.EFCore.WindowsUpdate
{
    public interface IWuHostAssignmentRepository
    {
        Task<WuHostAssignment> GetAsync(string hostname, CancellationToken ct = default);
        Task SaveAsync(WuHostAssignment row, CancellationToken ct = default);
        Task<int> PurgeAsync(DateTimeOffset cutoff, CancellationToken ct = default);
    }
}
