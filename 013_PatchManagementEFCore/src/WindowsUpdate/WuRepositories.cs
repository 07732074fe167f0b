using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Patch.Management.EFCore.WindowsUpdate
{
    /// <summary>
    /// Host-side WUA cache: the per-host release assignment rows.
    /// One DbContext per call through a fresh service scope.
    /// </summary>
    public sealed class WuHostAssignmentRepository : IWuHostAssignmentRepository
    {
        private readonly IServiceProvider _services;
        public WuHostAssignmentRepository(IServiceProvider services) => _services = services;

        /// <summary>
        /// Matches the hostname exactly. Returns null when no row exists. Results are untracked, so
        /// changes to the returned object are not saved.
        /// </summary>
        public async Task<WuHostAssignment?> GetAsync(string hostname, CancellationToken ct = default)
        {
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
            return await db.HostAssignments.AsNoTracking()
                .SingleOrDefaultAsync(a => a.hostname == hostname, ct);
        }

        /// <summary>
        /// Upsert the per-attempt assignment row.  The first_assigned_at LEAST rule
        /// lives in the SQL (not the C# object) so a re-sim's fresh value can't re-anchor history
        /// while the release stays the same; the upsert is a single INSERT ... ON CONFLICT.
        /// </summary>
        public async Task SaveAsync(WuHostAssignment row, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(row);
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
            // Values are sent as parameters, and every timestamp is converted to UTC first.
            // Example: a stored row with release R1 assigned at 10:00, saved again with R1 at
            // 12:00, keeps 10:00. A save with R2 at 12:00 resets the time to 12:00. The deadline
            // columns and updated_at are always overwritten, even with nulls.
            await db.Database.ExecuteSqlInterpolatedAsync($"""
                INSERT INTO "WuHostAssignment" (hostname, release_id, first_assigned_at, deadline_basis_at, effective_deadline_at, updated_at)
                VALUES ({row.hostname}, {row.release_id}, {row.first_assigned_at.ToUniversalTime()}, {row.deadline_basis_at?.ToUniversalTime()},
                        {row.effective_deadline_at?.ToUniversalTime()}, {row.updated_at.ToUniversalTime()})
                ON CONFLICT (hostname) DO UPDATE SET
                    first_assigned_at = CASE WHEN "WuHostAssignment".release_id = EXCLUDED.release_id
                                             THEN LEAST("WuHostAssignment".first_assigned_at, EXCLUDED.first_assigned_at)
                                             ELSE EXCLUDED.first_assigned_at END,
                    release_id = EXCLUDED.release_id,
                    deadline_basis_at = EXCLUDED.deadline_basis_at,
                    effective_deadline_at = EXCLUDED.effective_deadline_at,
                    updated_at = EXCLUDED.updated_at
                """, ct);
        }

        /// <summary>LocalStore retention sweep: delete assignment rows whose last write predates <paramref name="cutoff"/>.</summary>
        public async Task<int> PurgeAsync(DateTimeOffset cutoff, CancellationToken ct = default)
        {
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
            // Normalised to UTC to match the UTC values SaveAsync writes.
            var utc = cutoff.ToUniversalTime();
            // Runs as one DELETE without loading any rows, and returns the number deleted. A row
            // whose updated_at equals the cutoff is kept.
            return await db.HostAssignments.Where(a => a.updated_at < utc).ExecuteDeleteAsync(ct);
        }
    }

    /// <summary>Ack-outbox health snapshot — the agent heartbeat's relay-lag signal.</summary>
    public sealed class WuOutboxStats
    {
        public required int Depth { get; init; }
        public required DateTimeOffset? OldestUnsyncedAt { get; init; }
        public required int DeadLetters { get; init; }
    }
}
