/*
 * Reads and writes client log entities and the ESET LogData record through ClientLogContext. Every
 * method opens its own service scope and resolves a fresh context from it, so no context or
 * tracked entity is shared between calls, and each write is committed by that method's own save.
 * The generic methods work on whatever entity type T the context maps through Set<T>().
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Guardian.EfCore.Context;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.EfCore.Repositories
{
    public class ClientLogRepository(IServiceScopeFactory scopeFactory) : IClientLogRepository
    {
        private readonly IServiceScopeFactory _scopeFactory = scopeFactory;

        public async Task<List<T>> GetLogsAsync<T>()
            where T : class
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ClientLogContext context = scope.ServiceProvider.GetRequiredService<ClientLogContext>();
            // AsNoTracking returns entities the context does not track, and the context is
            // disposed with the scope when the method returns.
            return await context.Set<T>().AsNoTracking().ToListAsync();
        }

        public async Task<List<LogData>> GetLogDatas()
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ClientLogContext context = scope.ServiceProvider.GetRequiredService<ClientLogContext>();
            return await context.LogDatas.ToListAsync();
        }

        /// <summary>
        /// Adding range of client logs
        /// </summary>
        public async Task AddRangeLogsAsync<T>(IEnumerable<T> logs)
            where T : class
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ClientLogContext context = scope.ServiceProvider.GetRequiredService<ClientLogContext>();
            // AddRangeAsync only stages the entities as Added; nothing reaches the database until
            // SaveChangesAsync.
            await context.Set<T>().AddRangeAsync(logs);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Updating range of client logs
        /// </summary>
        public async Task UpdateRangeLogsAsync<T>(IEnumerable<T> logs)
            where T : class
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ClientLogContext context = scope.ServiceProvider.GetRequiredService<ClientLogContext>();
            // UpdateRange marks each entity Modified by its key, so every mapped column is
            // written; an entity whose generated key is unset is staged as Added instead.
            context.Set<T>().UpdateRange(logs);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Replacing ESET log data
        /// </summary>
        public async Task AddLogData(LogData logData)
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ClientLogContext context = scope.ServiceProvider.GetRequiredService<ClientLogContext>();

            // All existing rows are loaded and marked Deleted, then the new record is added, and
            // one SaveChangesAsync writes both; with an empty table only the insert happens.
            List<LogData> logDatas = await context.LogDatas.ToListAsync();
            foreach (LogData item in logDatas)
            {
                context.LogDatas.Remove(item);
            }

            await context.LogDatas.AddAsync(logData);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Removing range of client logs
        /// </summary>
        public void RemoveRangeLogs<T>(IEnumerable<T> logs) where T : class
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            ClientLogContext context = scope.ServiceProvider.GetRequiredService<ClientLogContext>();
            // Synchronous: RemoveRange attaches the given entities as Deleted by their keys, and
            // SaveChanges issues the deletes.
            context.RemoveRange(logs);
            context.SaveChanges();
        }
    }
}
