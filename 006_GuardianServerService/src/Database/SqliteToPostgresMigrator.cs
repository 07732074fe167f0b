using Guardian.Core.Secrets;
using Guardian.EfCore.Context;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Guardian.Server.Service.Database;

/// <summary>
/// Takes the previous version's SQLite client inventory (the ClientInfos table of the databases in
/// its db folder) over into PostgreSQL, once: a migrated database is renamed to *.migrated. A
/// database that cannot be read yet (still held by the previous version) leaves the migration
/// pending (config value DbMigrationPending) for <see cref="PendingMigrationRetry"/>.
/// </summary>
public static class SqliteToPostgresMigrator
{
    public const string PendingKey = "DbMigrationPending";

    public static async Task RunIfNeeded(IServiceProvider sp, string dbPath)
    {
        if (!Directory.Exists(dbPath)) return;

        ILogger logger = Log.ForContext(typeof(SqliteToPostgresMigrator));
        IConfigStore configStore = sp.GetRequiredService<IConfigStore>();
        IClientInfoRepository clients = sp.GetRequiredService<IClientInfoRepository>();
        bool pending = false;

        foreach (string file in Directory.GetFiles(dbPath, "*.db"))
        {
            List<ClientInfo> legacy;
            try
            {
                DbContextOptions<LegacyClientInfoContext> options = new DbContextOptionsBuilder<LegacyClientInfoContext>()
                    .UseSqlite(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString())
                    .Options;
                await using LegacyClientInfoContext context = new(options);
                bool hasTable = await context.Database
                    .SqlQueryRaw<int>("SELECT COUNT(*) AS \"Value\" FROM sqlite_master WHERE type = 'table' AND name = 'ClientInfos'")
                    .SingleAsync() > 0;
                if (!hasTable) continue;
                legacy = await context.ClientInfos.AsNoTracking().ToListAsync();
            }
            catch (SqliteException ex)
            {
                logger.Warning("The previous version's database {File} cannot be read yet: {Message}", file, ex.Message);
                pending = true;
                continue;
            }

            foreach (ClientInfo client in legacy)
            {
                if (await clients.GetClientInfoByHostName(client.Hostname, client.MacAddresses, client.Ip) is not null) continue;
                client.Id = null;
                await clients.AddorUpdateClientInfo(client);
            }
            File.Move(file, file + ".migrated");
            logger.Information("Migrated {Count} client(s) from the previous version's database {File}", legacy.Count, file);
        }

        if (pending) configStore.Set(PendingKey, "1");
        else configStore.Delete(PendingKey);
    }
}
