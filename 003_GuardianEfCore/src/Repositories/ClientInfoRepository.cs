/*
 * Stores and queries three related sets of data through ClientInfoContext: client records,
 * peripheral device records and per-client fact snapshots. Every public method opens its own DI
 * scope, resolves a fresh context, does one unit of work and disposes it, so no entity stays
 * tracked between calls, and plain reads use AsNoTracking. A client is looked up by hostname first
 * (case-insensitive), then by MAC via FindByMacAsync, then by IP among Trusted clients;
 * UpdateLastSeenDate uses this whole chain and RemoveClientInfoByHostName repeats its first two
 * steps. Retention passes delete clients and devices whose last-seen time is older than a window,
 * and device upserts match on a natural key rather than on Id.
 */
using Guardian.EfCore.Conversions;
using Guardian.EfCore.Context;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.EfCore.Repositories
{
    public partial class ClientInfoRepository : IClientInfoRepository
    {
        /// <summary>
        /// Each method creates its own scope from this factory and resolves ClientInfoContext from
        /// it, so calls never share a DbContext; a DbContext is not safe for concurrent use, and
        /// per-call contexts let overlapping calls run independently.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;

        public ClientInfoRepository(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public async Task<List<ClientInfo>> GetClientInfos()
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();
            // Loads every client row; CheckNodeRetention walks this whole list in memory.
            return await context.ClientInfos.AsNoTracking().ToListAsync();
        }

        public async Task<List<ClientInfo>> GetClientInfosByType(Models.ClientInfo.Type type)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();
            return await context.ClientInfos.AsNoTracking().Where(x => x.Type == type).ToListAsync();
        }

        public async Task<List<ClientInfo>> GetClientInfosExcludingType(Models.ClientInfo.Type type)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();
            return await context.ClientInfos.AsNoTracking().Where(x => x.Type != type).ToListAsync();
        }

        public async Task<int> CountUnknownDevices()
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();
            // Counts only Rogue clients not marked Suppressed; suppressed rogues drop out of this
            // count but are still returned by GetClientInfosByType.
            return await context.ClientInfos.AsNoTracking()
                .CountAsync(x => x.Type == Models.ClientInfo.Type.Rogue && !x.Suppressed);
        }

        public async Task<bool> AnyOfOsType(string osType)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();
            return await context.ClientInfos.AsNoTracking().AnyAsync(x => x.OsType == osType);
        }

        public async Task<string> GetEsetProductByHostname(string hostName)
        {
            // A null or empty hostname returns null without a query. Otherwise both sides are
            // lowercased, so "PC-01" matches "pc-01", and null is also returned when no row
            // matches.
            if (string.IsNullOrEmpty(hostName)) return null;

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();
            return await context.ClientInfos.AsNoTracking()
                .Where(x => x.Hostname.ToLower() == hostName.ToLower())
                .Select(x => x.EsetProduct)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Each fallback step runs only while client is still null, so an earlier match wins even
        /// if a later identifier points at another row. Leaving ip at its default of null skips the
        /// IP step, and null is returned when nothing matches.
        /// </summary>
        public async Task<ClientInfo> GetClientInfoByHostName(string hostName, IList<string> mac, string ip = null)
        {
            ClientInfo client = null;

            using (var scope = _scopeFactory.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();

                // Strategy 1: try hostname match (excluding empty hostnames to avoid matching the wrong device)
                if (!string.IsNullOrEmpty(hostName))
                {
                    client = await context.ClientInfos.AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Hostname.ToLower() == hostName.ToLower());
                }

                // Strategy 2: if no hostname match, try MAC address match
                if (client == null && mac != null && mac.Count > 0)
                {
                    // FindByMacAsync receives this same context, so it runs inside the scope
                    // opened above.
                    client = await FindByMacAsync(context, mac);

                }

                // Strategy 3: if still no match and IP known, try IP match against trusted devices
                if (client == null && ip != null)
                {
                    // Only Trusted clients are eligible here, so an IP that matches only
                    // non-Trusted rows yields null.
                    client = await context.ClientInfos.AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Ip == ip && x.Type == Models.ClientInfo.Type.Trusted);
                }

                // Fill in a missing hostname, but only on Installed-type devices.
                if (client != null && string.IsNullOrEmpty(client.Hostname) &&
                    client.Type == Models.ClientInfo.Type.Installed)
                {
                    // The returned entity is untracked and this context is never saved, so the
                    // filled hostname exists only on the returned object; it reaches the database
                    // only if a caller saves it, as UpdateLastSeenDate does through Update.
                    client.Hostname = hostName;
                }
            }

            return client;
        }

        /// <summary>
        /// Deletes at most one client, found by hostname and then by MAC as in
        /// GetClientInfoByHostName but without the IP step; if neither matches, nothing happens.
        /// </summary>
        public async Task RemoveClientInfoByHostName(string hostName, IList<string> mac)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();

            // Check if record exists first
            ClientInfo client = null;

            if (!string.IsNullOrEmpty(hostName))
            {
                client = await context.ClientInfos.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Hostname.ToLower() == hostName.ToLower());
            }

            if (client == null && mac != null && mac.Count > 0)
            {
                client = await FindByMacAsync(context, mac);
            }

            if (client != null)
            {
                // The entity was read with AsNoTracking, so Remove attaches it to this context in
                // the Deleted state and SaveChangesAsync deletes it by key.
                context.Remove<ClientInfo>(client);
                await context.SaveChangesAsync();
                context.Entry<ClientInfo>(client).State = EntityState.Detached;
            }
        }

        public async Task AddorUpdateClientInfo(ClientInfo clientInfo)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();

            // Update attaches the caller's instance as a whole, so every mapped column is written
            // from this object, not only the ones the caller changed.
            context.Update<ClientInfo>(clientInfo);
            await context.SaveChangesAsync();
            // Detaching after the save leaves the caller's object untracked, the same state as
            // entities returned by this class's reads.
            context.Entry<ClientInfo>(clientInfo).State = EntityState.Detached;
        }

        public async Task UpdateLastSeenDate(ClientInfo clientInfo)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();

            // The lookup runs in its own scope, so clientEf comes back untracked and has to be
            // attached to this context by Update below. A null clientInfo passes null for all
            // three keys, which skips every lookup step and leaves clientEf null, so the call does
            // nothing.
            var clientEf = await GetClientInfoByHostName(clientInfo?.Hostname, clientInfo?.MacAddresses, clientInfo?.Ip);
            if (clientEf != null)
            {
                clientEf.LastSeenDate = DateTime.UtcNow;
                // The stored MAC list is replaced by the incoming one, and becomes null when the
                // caller's list is null.
                clientEf.MacAddresses = clientInfo?.MacAddresses;
                // A hostname filled in by GetClientInfoByHostName for an Installed client is saved
                // here along with the new LastSeenDate.
                context.Update<ClientInfo>(clientEf);
                await context.SaveChangesAsync();
                context.Entry<ClientInfo>(clientEf).State = EntityState.Detached;
            }
        }

        /// <summary>
        /// Deletes stale clients by type. CustomRange clients and clients with no LastSeenDate are
        /// always kept, Installed and Trusted clients are removed after 14 days, and any other type
        /// after 3 days. For example, a Trusted client last seen 10 days ago stays, while a
        /// Discovery client last seen 4 days ago is removed.
        /// </summary>
        public async Task CheckNodeRetention()
        {
            var clientInfos = await GetClientInfos();

            foreach (var client in clientInfos)
            {
                if (client.Type != Models.ClientInfo.Type.CustomRange && client.LastSeenDate.HasValue)
                {
                    if (client.Type == Models.ClientInfo.Type.Installed ||
                        client.Type == Models.ClientInfo.Type.Trusted)
                    {
                        if (DateTime.UtcNow >= client.LastSeenDate.Value.AddDays(14))
                        {
                            // Each removal goes through RemoveClient, so it opens its own scope
                            // and does its own save; an exception partway through leaves the
                            // earlier deletions committed.
                            await RemoveClient(client);
                        }
                    }
                    else if (DateTime.UtcNow >= client.LastSeenDate.Value.AddDays(3))
                    {
                        await RemoveClient(client);
                    }
                }
            }
        }

        public async Task RemoveClient(ClientInfo clientInfo)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();

            // The entity may be untracked, as those from GetClientInfos are, so Remove attaches it
            // as Deleted and the delete goes by its key.
            context.Remove<ClientInfo>(clientInfo);
            await context.SaveChangesAsync();
            context.Entry<ClientInfo>(clientInfo).State = EntityState.Detached;
        }

        public async Task<List<DeviceInfo>> GetDeviceInfos()
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();
            return await context.DeviceInfos.AsNoTracking().ToListAsync();
        }

        public async Task<List<DeviceInfo>> GetDeviceInfosByHostname(string hostname)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();
            // The match is case-insensitive because both sides are lowercased, and it can return
            // several rows for one host.
            return await context.DeviceInfos.AsNoTracking()
                .Where(d => d.Hostname.ToLower() == hostname.ToLower())
                .ToListAsync();
        }

        // When Serial is set, lookup is (source, hostname, serial, manufacturer, model);
        // otherwise lookup is (source, hostname, manufacturer, model, class_id).
        public async Task AddOrUpdateDeviceInfo(DeviceInfo deviceInfo)
        {
            // The lookup is tracked (no AsNoTracking), so the field copies below are seen by the
            // change tracker. Only Hostname is compared case-insensitively; Source, Serial,
            // Manufacturer, Model and ClassId use plain equality.
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();

            DeviceInfo existing;
            if (!string.IsNullOrEmpty(deviceInfo.Serial))
            {
                existing = await context.DeviceInfos.FirstOrDefaultAsync(d =>
                    d.Source == deviceInfo.Source &&
                    d.Hostname.ToLower() == deviceInfo.Hostname.ToLower() &&
                    d.Serial == deviceInfo.Serial &&
                    d.Manufacturer == deviceInfo.Manufacturer &&
                    d.Model == deviceInfo.Model);
            }
            else
            {
                existing = await context.DeviceInfos.FirstOrDefaultAsync(d =>
                    d.Source == deviceInfo.Source &&
                    d.Hostname.ToLower() == deviceInfo.Hostname.ToLower() &&
                    d.Manufacturer == deviceInfo.Manufacturer &&
                    d.Model == deviceInfo.Model &&
                    d.ClassId == deviceInfo.ClassId);
            }

            if (existing != null)
            {
                // Only these event and state fields are refreshed. Id, FirstSeen and the key
                // fields of the stored row, including its Hostname casing, are kept.
                existing.LastSeen = deviceInfo.LastSeen;
                existing.LastEventDetails = deviceInfo.LastEventDetails;
                existing.LastActionId = deviceInfo.LastActionId;
                existing.LastSeverity = deviceInfo.LastSeverity;
                existing.LastUser = deviceInfo.LastUser;
                existing.LastGroup = deviceInfo.LastGroup;
                existing.Version = deviceInfo.Version;
                existing.MediaSize = deviceInfo.MediaSize;
                context.Update(existing);
            }
            else
            {
                // A new GUID string always replaces any Id the caller set, so the natural-key
                // lookup above, not Id, decides whether a device is new.
                deviceInfo.Id = Guid.NewGuid().ToString();
                // Unset timestamps default to the current UTC time, while timestamps the caller
                // supplied are kept as given.
                if (deviceInfo.FirstSeen == default)
                {
                    deviceInfo.FirstSeen = DateTime.UtcNow;
                }

                if (deviceInfo.LastSeen == default)
                {
                    deviceInfo.LastSeen = DateTime.UtcNow;
                }

                await context.DeviceInfos.AddAsync(deviceInfo);
            }

            // One save commits either the update or the insert.
            await context.SaveChangesAsync();
        }

        // Batched variant of AddOrUpdateDeviceInfo: all items share one DbContext and a single save.
        public async Task AddOrUpdateDeviceInfoBatch(List<DeviceInfo> deviceInfos)
        {
            // Null or empty input returns before any scope is opened.
            if (deviceInfos == null || deviceInfos.Count == 0)
            {
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();

            foreach (var deviceInfo in deviceInfos)
            {
                DeviceInfo existing;
                if (!string.IsNullOrEmpty(deviceInfo.Serial))
                {
                    // These lookups query the database and do not see entities added earlier in
                    // this loop, so two items in one list with the same key both take the insert
                    // path.
                    existing = await context.DeviceInfos.FirstOrDefaultAsync(d =>
                        d.Source == deviceInfo.Source &&
                        d.Hostname.ToLower() == deviceInfo.Hostname.ToLower() &&
                        d.Serial == deviceInfo.Serial &&
                        d.Manufacturer == deviceInfo.Manufacturer &&
                        d.Model == deviceInfo.Model);
                }
                else
                {
                    existing = await context.DeviceInfos.FirstOrDefaultAsync(d =>
                        d.Source == deviceInfo.Source &&
                        d.Hostname.ToLower() == deviceInfo.Hostname.ToLower() &&
                        d.Manufacturer == deviceInfo.Manufacturer &&
                        d.Model == deviceInfo.Model &&
                        d.ClassId == deviceInfo.ClassId);
                }

                if (existing != null)
                {
                    existing.LastSeen = deviceInfo.LastSeen;
                    existing.LastEventDetails = deviceInfo.LastEventDetails;
                    existing.LastActionId = deviceInfo.LastActionId;
                    existing.LastSeverity = deviceInfo.LastSeverity;
                    existing.LastUser = deviceInfo.LastUser;
                    existing.LastGroup = deviceInfo.LastGroup;
                    existing.Version = deviceInfo.Version;
                    existing.MediaSize = deviceInfo.MediaSize;
                    context.Update(existing);
                }
                else
                {
                    deviceInfo.Id = Guid.NewGuid().ToString();
                    if (deviceInfo.FirstSeen == default)
                    {
                        deviceInfo.FirstSeen = DateTime.UtcNow;
                    }

                    if (deviceInfo.LastSeen == default)
                    {
                        deviceInfo.LastSeen = DateTime.UtcNow;
                    }

                    await context.DeviceInfos.AddAsync(deviceInfo);
                }
            }

            // One save commits every item in the batch; if it throws, none of the batch is
            // written.
            await context.SaveChangesAsync();
        }

        public async Task CheckDeviceRetention()
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();

            // The cutoff is 90 days before now: a device last seen 91 days ago is deleted, and one
            // last seen 89 days ago is kept. Expired rows are loaded tracked so that RemoveRange
            // can delete them in one save.
            var cutoff = DateTime.UtcNow.AddDays(-90);
            var expired = await context.DeviceInfos
                .Where(d => d.LastSeen < cutoff)
                .ToListAsync();

            // When nothing has expired, no save is issued.
            if (expired.Count > 0)
            {
                context.DeviceInfos.RemoveRange(expired);
                await context.SaveChangesAsync();
            }
        }

        public async Task<ClientInfo> GetClientInfoById(string id)
        {
            // An empty id returns null without a query.
            if (string.IsNullOrEmpty(id)) return null;

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();
            return await context.ClientInfos.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);
        }

        public async Task<ComputerFacts> GetFacts(string clientInfoId)
        {
            if (string.IsNullOrEmpty(clientInfoId)) return null;

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();
            var record = await context.ClientFacts.AsNoTracking()
                .FirstOrDefaultAsync(x => x.ClientInfoId == clientInfoId);
            // The stored row, which is null when no facts exist for this client, is turned into
            // the result by ClientFactsJson.ToFacts.
            return ClientFactsJson.ToFacts(record);
        }

        public async Task<DateTime?> GetFactsCollectedAt(string clientInfoId)
        {
            if (string.IsNullOrEmpty(clientInfoId)) return null;

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();
            // Casting to DateTime? makes a missing row yield null instead of DateTime.MinValue.
            return await context.ClientFacts.AsNoTracking()
                .Where(x => x.ClientInfoId == clientInfoId)
                .Select(x => (DateTime?)x.CollectedAtUtc)
                .FirstOrDefaultAsync();
        }

        public async Task<bool> SaveFacts(string clientInfoId, ComputerFacts facts)
        {
            // Returns false for invalid input and for an unchanged snapshot, and true only after a
            // write.
            if (string.IsNullOrEmpty(clientInfoId) || facts == null)
            {
                return false;
            }

            // A snapshot without its own timestamp is stamped with the current UTC time. The value
            // goes through StorableUtc before both the record and the equality check below use it,
            // so the check compares against the same value an earlier save wrote.
            var collectedAt = ClientFactsJson.StorableUtc(facts.CollectedAtUtc ?? DateTime.UtcNow);
            var record = ClientFactsJson.ToRecord(clientInfoId, facts, collectedAt);

            // An unchanged snapshot (same collectedAtUtc) is skipped; only genuine changes overwrite the row.
            // The select/insert pair is not atomic, so two concurrent first-inserts can both take the
            // insert path and the second save throws DbUpdateException. Retrying once re-reads the
            // committed row and takes the update path.
            const int attempts = 2;
            // Trace: on attempt 0 the insert loses the race and the filter (existing is null and 0
            // < 1) catches the exception, so the loop runs again. On attempt 1 the row exists and
            // the update path runs; any further exception fails the filter (1 < 1 is false) and
            // propagates. A fresh scope on each attempt drops the failed Added entity.
            for (int attempt = 0; ; attempt++)
            {
                using var scope = _scopeFactory.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();

                var existing = await context.ClientFacts
                    .FirstOrDefaultAsync(x => x.ClientInfoId == clientInfoId);
                if (existing != null && existing.CollectedAtUtc == collectedAt)
                {
                    return false;
                }

                if (existing == null)
                {
                    context.ClientFacts.Add(record);
                }
                else
                {
                    // The tracked row takes its column values from the prepared record, while its
                    // ClientInfoId key is left unchanged.
                    existing.CollectedAtUtc = record.CollectedAtUtc;
                    existing.Facts = record.Facts;
                    existing.LastScan = record.LastScan;
                    existing.LastUpdate = record.LastUpdate;
                }

                try
                {
                    await context.SaveChangesAsync();
                    return true;
                }
                catch (DbUpdateException) when (existing == null && attempt < attempts - 1)
                {
                    // Lost the first-insert race; retry as an update against the committed row.
                }
            }
        }

        public async Task<List<ClientFactsSummary>> GetFactsSummaries()
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();
            // Only the id and the two stored summary columns are selected, so the Facts payload is
            // not loaded. ReadLastScan and ReadLastUpdate then convert those columns in memory on
            // the fetched rows.
            var rows = await context.ClientFacts.AsNoTracking()
                .Select(x => new { x.ClientInfoId, x.LastScan, x.LastUpdate })
                .ToListAsync();
            return rows.Select(x => new ClientFactsSummary
            {
                ClientInfoId = x.ClientInfoId,
                LastScan = ClientFactsJson.ReadLastScan(x.LastScan),
                LastUpdate = ClientFactsJson.ReadLastUpdate(x.LastUpdate)
            }).ToList();
        }
        
       /// <summary>
       /// Removes null entries and duplicate hostname entries  
       /// </summary>
        public async Task RemoveDuplicateAndEmptyHostnames()
        {
            // Both passes share this one tracked context and a single final save, so the duplicate
            // and empty-hostname deletions commit together or not at all.
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ClientInfoContext>();

            // Deduplicate discovered records based on hostname
            var duplicates = await context.ClientInfos
                .Where(ci => ci.Type == Models.ClientInfo.Type.Discovery)
                .GroupBy(ci => ci.Hostname)
                .Where(g => g.Count() > 1)
                .Select(g => new { Hostname = g.Key, Count = g.Count() })
                .ToListAsync();

            // Only Discovery records are grouped, so clients of other types that share a hostname
            // are left alone.
            foreach (var duplicate in duplicates)
            {
                // Get all records with the duplicate hostname, ordered by id
                var rowsToRemove = await context.ClientInfos
                    .Where(ci => ci.Type == Models.ClientInfo.Type.Discovery && ci.Hostname == duplicate.Hostname)
                    .OrderBy(ci => ci.Id)
                    .ToListAsync();

                // Skip the first record and remove the rest
                if (rowsToRemove.Count > 1)
                {
                    // Rows are ordered by their string Id, so the first Id in that order survives;
                    // with ids "a1", "b2" and "c3", only "a1" is kept.
                    context.ClientInfos.RemoveRange(rowsToRemove.Skip(1).ToList());
                }
            }

            // Remove any discovered devices with null or empty hostnames
            var emptyHostnameDevices = await context.ClientInfos
                .Where(ci => ci.Type == Models.ClientInfo.Type.Discovery &&
                             string.IsNullOrWhiteSpace(ci.Hostname))
                .ToListAsync();

            // A row already marked Deleted by the duplicate pass comes back here as the same
            // tracked instance, because one context serves both queries, so removing it again
            // changes nothing.
            context.ClientInfos.RemoveRange(emptyHostnameDevices);

            await context.SaveChangesAsync();
        }
    }
}
