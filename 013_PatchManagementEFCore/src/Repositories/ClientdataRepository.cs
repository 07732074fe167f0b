using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Patch.Management.Core.Models.Clientdata;
using Patch.Management.EFCore.Context;
using Patch.Management.EFCore.Repositories.Interface;

namespace Patch.Management.EFCore.Repositories
{
    /// <summary>
    /// Provides data access and management operations for client data stored in the Patch Management database.
    /// </summary>
    /// <remarks>The <see cref="ClientdataRepository"/> class enables creation, modification, retrieval, and
    /// removal of <see cref="ClientData"/> entities, as well as client retention logic. All methods are asynchronous and
    /// resolve required services via dependency injection scopes to ensure proper context usage and isolation. This
    /// class is typically used to manage endpoint or device information in server management scenarios, supporting
    /// operations such as adding, updating, querying, and cleaning up client records based on business rules such as
    /// last-seen date.</remarks>
    public class ClientdataRepository : IClientdataRepository
    {
        private readonly IServiceProvider _serviceProvider;

        public ClientdataRepository(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task<List<ClientData>> GetClientDatas()
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
            return await context.ClientDatas.AsNoTracking().ToListAsync();
        }

        public async Task AddorUpdateClientData(ClientData clientData)
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();

            // Update marks a detached entity Added when its key still has the default value and
            // Modified otherwise, so one call covers both insert and full-row update.
            context.Update(clientData);
            await context.SaveChangesAsync();
            context.Entry(clientData).State = EntityState.Detached;
        }

        public async Task UpdateLastSeenDate(ClientData clientData)
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();

            // This lookup uses its own scope and no tracking. A null or blank hostname finds
            // nothing, and then nothing is written.
            var clientEf = await GetClientDataByHostName(clientData?.Hostname);

            if (clientEf != null)
            {
                clientEf.LastSeenDate = DateTime.UtcNow;
                // The lookup ignores case, so this stores the caller's spelling: a stored "PC01"
                // becomes "pc01" when the caller sends "pc01".
                clientEf.Hostname = clientData?.Hostname;

                context.Update(clientEf);
                await context.SaveChangesAsync();
                context.Entry(clientEf).State = EntityState.Detached;
            }
        }

        public async Task<ClientData?> GetClientDataByHostName(string? hostName)
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();

            ClientData? entity = null;
            if (!String.IsNullOrWhiteSpace(hostName))
            {
                // Both sides are lower-cased for a case-insensitive match. With no ordering, which
                // of several matching rows comes back is not fixed.
                entity = await context.ClientDatas.AsNoTracking().FirstOrDefaultAsync(x => x.Hostname.ToLower() == hostName.ToLower());
            }

            return entity;
        }

        public async Task RemoveClientDataByHostName(string hostName)
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();

            ClientData? client = null;
            if (!String.IsNullOrWhiteSpace(hostName))
            {
                client = await context.ClientDatas.AsNoTracking().FirstOrDefaultAsync(x => x.Hostname.ToLower() == hostName.ToLower());
            }

            if (client != null)
            {
                // The untracked entity is attached and deleted by its key. Only the first match is
                // removed.
                context.Remove(client);
                await context.SaveChangesAsync();
                context.Entry(client).State = EntityState.Detached;
            }
        }

        public async Task CheckNodeRetention()
        {
            // A row is deleted once its LastSeenDate is more than 14 days old. Rows with a null
            // LastSeenDate are never removed here.
            var cutoff = DateTime.UtcNow.AddDays(-14);

            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();

            // ExecuteDeleteAsync runs as one DELETE in the database. It goes past the change
            // tracker.
            await context.ClientDatas
                .Where(c => c.LastSeenDate != null && c.LastSeenDate < cutoff)
                .ExecuteDeleteAsync();
        }

        public async Task RemoveClient(ClientData clientData)
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();

            // If no row has this key, SaveChangesAsync sees zero affected rows and throws.
            context.Remove(clientData);
            await context.SaveChangesAsync();
            context.Entry(clientData).State = EntityState.Detached;
        }

        /// <summary>
        /// Grouping compares Hostname exactly as stored, unlike the lookups above, which ignore
        /// case. For example, ids 3 and 7 both with "pc01" keep 3 and delete 7.
        /// </summary>
        public async Task RemoveDuplicateAndEmptyHostnames()
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();

            // Keep the lowest ID for each hostname, remove the rest
            var keepIds = await context.ClientDatas
                .Where(c => !string.IsNullOrWhiteSpace(c.Hostname))
                .GroupBy(c => c.Hostname)
                .Select(g => g.Min(c => c.Id))
                .ToListAsync();

            // Null or blank hostnames are never in keepIds, so every such row is deleted as well.
            await context.ClientDatas
                .Where(c => !keepIds.Contains(c.Id) || string.IsNullOrWhiteSpace(c.Hostname))
                .ExecuteDeleteAsync();
        }
    }
}
