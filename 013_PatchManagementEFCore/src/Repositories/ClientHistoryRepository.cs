/*
 * Stores and reads client history rows through a new DI scope and PatchManagementContext for each
 * call, so no context lives between calls, and reads use no-tracking queries. The upload cycle
 * runs through GetAllUnsynced, which picks pending rows. After an upload attempt, UpdateSyncStatus
 * marks rows as synced, or MarkUploadGivenUp stamps them so GetAllUnsynced skips them until
 * ClientHistory.UploadRetryAfterGiveUp has passed. Save inserts with raw SQL that ignores
 * conflicts, Upsert and Update go through change tracking, and DeleteOldData hard-deletes rows
 * older than 14 days. Save, Upsert and Update log exceptions and return false, while the read and
 * sync-marking methods let exceptions propagate.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Patch.Management.EFCore.Context;
using Patch.Management.EFCore.Models;
using Patch.Management.EFCore.Repositories.Interface;

namespace Patch.Management.EFCore.Repositories
{
    public class ClientHistoryRepository : IClientHistoryRepository
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<ClientHistoryRepository> _logger;
        /// <summary>
        /// Only GetAllUnsynced, UpdateSyncStatus and MarkUploadGivenUp read this clock; the other
        /// methods call DateTime.UtcNow, so an injected test clock does not affect them.
        /// </summary>
        private readonly TimeProvider _time;

        public ClientHistoryRepository(IServiceProvider serviceProvider, ILogger<ClientHistoryRepository> logger, TimeProvider? time = null)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            // Falls back to the system clock when the container supplies none.
            _time = time ?? TimeProvider.System;
        }

        public async Task<ClientHistory> Find(int id)
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
            // Yields null when no row has this id, and unlike GetAll it does not filter out
            // soft-deleted rows.
            return await context.ClientHistories.AsNoTracking().Where(a => a.id.Equals(id)).FirstOrDefaultAsync();
        }

        public async Task<List<ClientHistory>> GetAll()
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
            return await context.ClientHistories.AsNoTracking().Where(a => a.is_deleted == false).ToListAsync();
        }

        /// <summary>
        /// Unsynced, not soft-deleted rows, newest first (created_at). Rows that exhausted their
        /// upload retries are excluded until the retry-after-give-up interval has elapsed
        /// (see ClientHistory.UploadRetryAfterGiveUp).
        /// </summary>
        public async Task<List<ClientHistory>> GetAllUnsynced()
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
            // Cutoff for retrying given-up rows: if the interval were one hour and now were 12:00,
            // a row given up at 10:30 is selected again, while one given up at 11:30 is not.
            var retryGivenUpBefore = _time.GetUtcNow().UtcDateTime - ClientHistory.UploadRetryAfterGiveUp;
            return await context.ClientHistories.AsNoTracking()
                .Where(a => a.is_synced == false && a.is_deleted == false
                    && (a.upload_given_up_at == null || a.upload_given_up_at < retryGivenUpBefore))
                .OrderByDescending(a => a.created_at)
                .ToListAsync();
        }

        /// <summary>
        /// True insert, or no row when a conflicting row is already stored. ON CONFLICT DO NOTHING
        /// drops a copy of an event that was sent twice; the insert is one round trip.
        /// </summary>
        public async Task<bool> Save(ClientHistory clientHistory)
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
                var now = DateTime.UtcNow;
                var h = clientHistory;
                // Each interpolated value becomes a DbParameter rather than text spliced into the
                // SQL; the call returns the affected row count, 1 for an insert and 0 when any
                // unique constraint conflicts. The enum result is stored as its int value, both
                // timestamps share one now, and is_deleted is always false.
                var inserted = await context.Database.ExecuteSqlInterpolatedAsync(
                    $@"INSERT INTO ""ClientHistories""
    (hostname, packageid, packagename, result, ""timestamp"", is_synced, synced_date, reason, result_id, created_at, updated_at, is_deleted)
VALUES ({h.hostname}, {h.packageid}, {h.packagename}, {(int)h.result}, {h.timestamp}, {h.is_synced}, {h.synced_date}, {h.reason}, {h.result_id}, {now}, {now}, false)
ON CONFLICT DO NOTHING");
                if (inserted == 0)
                {
                    _logger.LogDebug("ClientHistory of {PackageId} at {Timestamp:o} is already stored; the copy is dropped",
                        h.packageid, h.timestamp);
                }
                // A dropped duplicate also returns true, so false means only that an exception was
                // thrown.
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace.
                _logger.LogError("ClientHistory Save failed: " + ex.Message);
                return false;
            }
        }

        public async Task<bool> Upsert(ClientHistory clientHistory)
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
                // The id lookup chooses between insert and update; an id with no stored row takes
                // the AddAsync path.
                var existing = await context.ClientHistories.AsNoTracking().FirstOrDefaultAsync(a => a.id == clientHistory.id);
                clientHistory.updated_at = DateTime.UtcNow;
                // created_at is reset to now on both paths, so an updated row becomes new again
                // for the 14-day cutoff in DeleteOldData and for GetAllUnsynced ordering.
                clientHistory.created_at = DateTime.UtcNow;

                if (existing == null)
                    await context.AddAsync(clientHistory);
                else
                    context.Update(clientHistory);

                await context.SaveChangesAsync();
                // Leaves the caller's instance untracked once the save is done.
                context.Entry(clientHistory).State = EntityState.Detached;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("ClientHistory Upsert failed: " + ex.Message);
                return false;
            }
        }

        public async Task<bool> Update(ClientHistory clientHistory)
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
                var existing = await context.ClientHistories.AsNoTracking().FirstOrDefaultAsync(a => a.id == clientHistory.id);
                clientHistory.updated_at = DateTime.UtcNow;

                // With no row for this id nothing is tracked, SaveChanges writes nothing and the
                // method still returns true.
                if (existing != null)
                    context.Update(clientHistory);

                await context.SaveChangesAsync();
                context.Entry(clientHistory).State = EntityState.Detached;
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError("ClientHistory Update failed: " + ex.Message);
                return false;
            }
        }

        public async Task UpdateSyncStatus(List<int> ids)
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
            var now = _time.GetUtcNow().UtcDateTime;
            // Resets the give-up marker too: a row that is acknowledged is no longer given up on.
            await context.ClientHistories.Where(a => ids.Contains(a.id))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(a => a.is_synced, true)
                    .SetProperty(a => a.synced_date, now)
                    .SetProperty(a => a.upload_given_up_at, (DateTime?)null)
                    .SetProperty(a => a.upload_error, (string)null!)
                    .SetProperty(a => a.updated_at, now));
        }

        /// <summary>
        /// The start of this row's retry-after-give-up interval. The row stays is_synced == false;
        /// only GetAllUnsynced stops re-selecting it.
        /// </summary>
        public async Task MarkUploadGivenUp(List<int> ids, string reason)
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
            var now = _time.GetUtcNow().UtcDateTime;
            // Calling this again on a row overwrites upload_given_up_at and so restarts its retry
            // interval; the reason replaces any earlier upload_error.
            await context.ClientHistories.Where(a => ids.Contains(a.id))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(a => a.upload_given_up_at, now)
                    .SetProperty(a => a.upload_error, reason)
                    .SetProperty(a => a.updated_at, now));
        }

        public async Task DeleteOldData()
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
                // The cutoff uses created_at only and ignores is_synced and is_deleted, so for
                // example a row created 15 days ago is removed even if it was never uploaded.
                var cutoff = DateTime.UtcNow.AddDays(-14);
                await context.ClientHistories.Where(a => a.created_at < cutoff).ExecuteDeleteAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError("ClientHistory DeleteOldData failed: " + ex.Message);
            }
        }
    }
}
