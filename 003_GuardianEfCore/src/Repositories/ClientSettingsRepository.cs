/*
 * Stores the client's ClientSettings and ClientActions through ClientSettingsContext. Construction
 * seeds a default settings row when the table is empty, so GetSettings has a row to return
 * afterwards. Each method opens its own scope and context, and the writers save the passed object
 * with Update and then mark its entry Detached.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Guardian.EfCore.Context;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.EfCore.Repositories
{
    public class ClientSettingsRepository : IClientSettingsRepository
    {
        private readonly IServiceScopeFactory _scopeFactory;

        /// <summary>
        /// Runs a synchronous query, and possibly a synchronous save, during construction, so
        /// creating the repository touches the database.
        /// </summary>
        public ClientSettingsRepository(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;

            using IServiceScope scope = _scopeFactory.CreateScope();
            ClientSettingsContext context = scope.ServiceProvider.GetRequiredService<ClientSettingsContext>();

            // Any existing row, whatever its values, skips seeding; only an empty table gets the
            // default-constructed ClientSettings.
            if (context.ClientSettings.AsNoTracking().Any())
            {
                return;
            }

            context.Update(new ClientSettings());
            _ = context.SaveChanges();
        }

        /// <summary>
        /// Get Client Settings
        /// </summary>
        /// <returns></returns>
        public async Task<ClientSettings> GetSettings()
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ClientSettingsContext context = scope.ServiceProvider.GetRequiredService<ClientSettingsContext>();
            // Ordering by Id makes the result the lowest-Id row when several exist; the result is
            // null when the table is empty.
            return await context.ClientSettings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Get Client Actions
        /// </summary>
        public async Task<IList<ClientActions>> GetActions()
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ClientSettingsContext context = scope.ServiceProvider.GetRequiredService<ClientSettingsContext>();
            return await context.ClientActions.AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Update Client Settings
        /// </summary>
        public async Task AddorUpdateSettings(ClientSettings settings)
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ClientSettingsContext context = scope.ServiceProvider.GetRequiredService<ClientSettingsContext>();
            // Update stages every mapped property of the passed object by its key, so fields left
            // at default values overwrite the stored ones.
            _ = context.Update(settings);
            _ = await context.SaveChangesAsync();
            _ = context.Entry(settings).State = EntityState.Detached;
        }

        /// <summary>
        /// Update Client Actions
        /// </summary>
        public async Task AddorUpdateActions(ClientActions actions)
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ClientSettingsContext context = scope.ServiceProvider.GetRequiredService<ClientSettingsContext>();
            // Same pattern as AddorUpdateSettings: stage by key, save, then detach the passed
            // instance.
            _ = context.Update(actions);
            _ = await context.SaveChangesAsync();
            _ = context.Entry(actions).State = EntityState.Detached;
        }
    }
}
