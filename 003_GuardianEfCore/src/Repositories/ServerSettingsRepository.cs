/*
 * Reads and writes the server settings row, server actions, clients with their settings, and each
 * client's queued actions through ServerSettingsContext. Every method opens its own scope and
 * context and disposes them on return. Returned entities are therefore untracked, and changes come
 * back through Update on a fresh context. Client creation checks the hostname first and absorbs a
 * unique violation on save. Action queuing is serialized by a process-wide semaphore.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Guardian.EfCore.Context;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.EfCore.Repositories
{
    /// <summary>
    /// Repository to manage client settings in the database.
    /// </summary>
    public class ServerSettingsRepository : IServerSettingsRepository
    {
        private readonly IServiceScopeFactory _scopeFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerSettingsRepository"/> class.
        /// </summary>
        /// <param name="scopeFactory">
        /// The service scope factory used to create database contexts within scoped lifetimes.
        /// </param>
        public ServerSettingsRepository(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
            // Seeds one empty ServerSettings row when the table has none, so GetSettings normally
            // finds a row; this runs synchronously in every construction.
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();

            if (context.ServerSettings.Any()) return;
            var newSettings = new ServerSettings();
            context.Update(newSettings);
            context.SaveChanges();
        }

        public async Task<ServerSettings?> GetSettings()
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();

            // With several rows the lowest Id wins; the result is null only when the table is
            // empty.
            return await context.ServerSettings.OrderBy(s => s.Id).FirstOrDefaultAsync();
        }

        public async Task<IList<ServerActions>> GetActions()
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();

            return await context.ServerActions.ToListAsync();
        }

        public async Task<IList<SettingsClient>> GetSettingsClient()
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();

            return await context.Clients.Include(x => x.ClientSettings).ToListAsync();
        }

        public async Task<SettingsClient?> GetSettingsClientByHostname(string hostName)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();

            // Lower-casing both sides makes 'PC1' match 'pc1'; the first match comes back with
            // settings and actions loaded, otherwise null.
            return await context.Clients.Include(x => x.ClientSettings).Include(x => x.ClientActions)
                .FirstOrDefaultAsync(x => x.Hostname.ToLower() == hostName.ToLower());
        }

        public async Task CreateNewClient(string hostName)
        {
            // Only surrounding whitespace is removed; letter case is stored as given.
            var normalizedHostName = hostName.Trim();
            using var scope = _scopeFactory.CreateScope();

            var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();
            var serverSettings = await GetSettings();

            var existing = await GetSettingsClientByHostname(normalizedHostName);
            if (existing != null)
                return;

            // Fixed defaults in seconds; SyncClientLogcollectorDataSeconds and
            // SyncClientEsetPolicies are not set here and stay 0.
            var newClient = new SettingsClient
            {
                Hostname = normalizedHostName,
                ClientSettings = new ClientSettings
                {
                    SaveEsetLogsIntervalSeconds = 60,
                    SendEsetLogsToServerIntervalSeconds = 60,
                    SyncClientSettingsIntervalSeconds = 60,
                    SendClientInfoToServerIntervalSeconds = 60,
                    SyncClientEsetLicensesIntervalSeconds = 300,
                    SyncClientEsetUpdatesIntervalSeconds = 300,
                    SyncClientLogcollectorRequestSeconds = 300,
                    SyncClientApplicationLogs = 120,
                    SyncClientEsetXml = 300,
                    ClientLogcollectorDataAge = 30,
                    UpdateSetting = serverSettings.UpdateSetting,
                    LogFilterRules = serverSettings.LogFilterRules,
                    EsetLogsFilter = serverSettings.EsetLogsFilter,
                    LogEventIds = serverSettings.LogEventIds
                }
            };

            // Neither new entity has an Id, so Update marks both Added and one save inserts them
            // together.
            context.Update(newClient);
            try
            {
                await context.SaveChangesAsync();
            }
            catch (DbUpdateException ex) when (IsUniqueViolation(ex))
            {
                // The lookup above and this insert are not atomic, so a unique violation is taken
                // as 'already exists': the entity is detached and no exception escapes. Other
                // update failures still throw.
                context.Entry(newClient).State = EntityState.Detached;
            }
        }

        /// <summary>
        /// Walks the inner exceptions for one whose type is named PostgresException and reads its
        /// SqlState by reflection, so no provider type is referenced here; 23505 is the standard
        /// SQLSTATE for a unique violation.
        /// </summary>
        private static bool IsUniqueViolation(DbUpdateException ex)
        {
            var current = ex.InnerException;
            while (current != null)
            {
                if (current.GetType().Name == "PostgresException")
                {
                    var codeProp = current.GetType().GetProperty("SqlState");
                    if (codeProp?.GetValue(current) is string state && state == "23505")
                        return true;
                }
                current = current.InnerException;
            }
            return false;
        }

        /// <summary>
        /// Update marks graph entities that have an Id as Modified, with every column written, and
        /// those without as Added, so this both inserts and overwrites.
        /// </summary>
        public async Task AddorUpdateClient(SettingsClient client)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();

            context.Update(client);
            await context.SaveChangesAsync();
            context.Entry(client).State = EntityState.Detached;
        }

        public async Task BumpLastSyncDate(long clientId)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();

            // Runs one UPDATE in the database without loading the row; an unknown clientId changes
            // nothing and raises no error.
            await context.Clients.Where(c => c.Id == clientId).ExecuteUpdateAsync(s =>
                s.SetProperty(c => c.LastSyncDate, DateTime.UtcNow));
        }

        /// <summary>
        /// Static, so every repository instance in the process shares it; it stops two callers from
        /// both finding no row below and inserting duplicates. Separate processes are not
        /// coordinated.
        /// </summary>
        private static readonly SemaphoreSlim ClientActionQueueGate = new(1, 1);

        public async Task QueueClientAction(long clientId, ClientActions.ClientActionsEnum action)
        {
            await ClientActionQueueGate.WaitAsync();
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();

                // Re-arms existing rows for this client and action by setting Triggered back to
                // false; the result is the count of rows changed.
                var updated = await context.ClientActions
                    .Where(a => a.ClientId == clientId && a.Action == action)
                    .ExecuteUpdateAsync(s => s.SetProperty(a => a.Triggered, false));

                // Queueing ClearCache twice therefore leaves one row, with Triggered false.
                if (updated > 0)
                    return;

                context.ClientActions.Add(new ClientActions
                {
                    ClientId = clientId,
                    Action = action,
                    Triggered = false
                });
                await context.SaveChangesAsync();
            }
            finally
            {
                ClientActionQueueGate.Release();
            }
        }

        public async Task MarkClientActionsTriggered(IReadOnlyCollection<long> actionIds)
        {
            // Null or empty input makes no database call.
            if (actionIds == null || actionIds.Count == 0)
                return;

            var ids = actionIds.Select(id => (long?)id).ToList();

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();

            // Ids are widened to long? to match the nullable key, and one UPDATE sets Triggered
            // true for each listed row. For example, [3, 99] with only row 3 present changes one
            // row.
            await context.ClientActions
                .Where(a => ids.Contains(a.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.Triggered, true));
        }

        /// <summary>
        /// Same pattern as AddorUpdateClient: with an Id the row is overwritten, without one it is
        /// inserted.
        /// </summary>
        public async Task AddorUpdateServerSettings(ServerSettings settings)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();

            context.Update(settings);
            await context.SaveChangesAsync();
            context.Entry(settings).State = EntityState.Detached;
        }

        public async Task AddorUpdateServerActions(ServerActions actions)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();

            context.Update(actions);
            await context.SaveChangesAsync();
            context.Entry(actions).State = EntityState.Detached;
        }

        /// <summary>
        /// For each hostname shared by more than one settings row, keeps the lowest-Id settings row
        /// and the lowest-Id client, and deletes the rest in one save.
        /// </summary>
        public async Task RemoveDuplicateAndEmptyHostnames()
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerSettingsContext>();

            var clientInfo = await context.ClientSettings.Include(h => h.Client).ToListAsync();

            // Grouped in memory, so letter case counts, unlike the hostname lookup: 'PC1' and
            // 'pc1' are not duplicates. Clients 4 and 9 both named 'pc1' yield the key 'pc1'.
            var duplicateHostnames = clientInfo
                .GroupBy(cs => cs.Client.Hostname)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            foreach (var hostname in duplicateHostnames)
            {
                // If those clients own settings 10 and 15, skipping the first by Id marks row 15
                // for removal.
                var duplicatesSettings = context.ClientSettings
                    .Include(cs => cs.Client)
                    .Where(ci => ci.Client.Hostname == hostname)
                    .OrderBy(ci => ci.Id)
                    .Skip(1) // Remove all but the first
                    .ToList();

                context.ClientSettings.RemoveRange(duplicatesSettings);

                // Clients follow the same rule: client 9 is removed and client 4 is kept.
                var duplicateClients = context.Clients
                    .Where(ci => ci.Hostname == hostname)
                    .OrderBy(ci => ci.Id)
                    .Skip(1) // Remove all but the first
                    .ToList();

                context.Clients.RemoveRange(duplicateClients);
            }

            // Removals are only marked until here; this save commits them together.
            await context.SaveChangesAsync();
        }
    }
}
