// Stand-in off Windows for what 014's PostgresBootstrapper does with the bundled PostgreSQL Windows
// service (guardian-postgres) and its installer super-user: it waits for the PostgreSQL server of
// the connection string (ConnectionStrings:Default) and creates that database, with the same login,
// when it does not exist yet.
using Microsoft.Extensions.Logging;
using Npgsql;

namespace PatchManagement.Server.Stubs;

public sealed class PostgresStandIn(string connectionString, ILogger<PostgresStandIn> logger)
{
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(60);

    public async Task<bool> EnsureProvisionedAsync()
    {
        var target = new NpgsqlConnectionStringBuilder(connectionString);
        var deadline = DateTime.UtcNow + ReadyTimeout;
        while (true)
        {
            try
            {
                await using var connection = new NpgsqlConnection(target.ConnectionString);
                await connection.OpenAsync();
                return true;
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.InvalidCatalogName)
            {
                break;
            }
            // Only an unreachable server is waited for; a refused login fails the attempt at once.
            catch (NpgsqlException ex) when (ex is not PostgresException && DateTime.UtcNow < deadline)
            {
                logger.LogInformation("PostgreSQL at {Host}:{Port} not reachable yet: {Message}", target.Host, target.Port, ex.Message);
                await Task.Delay(1000);
            }
        }

        logger.LogInformation("Database '{Database}' does not exist yet — creating it.", target.Database);
        var maintenance = new NpgsqlConnectionStringBuilder(target.ConnectionString) { Database = "postgres", Pooling = false };
        await using (var connection = new NpgsqlConnection(maintenance.ConnectionString))
        {
            await connection.OpenAsync();
            // An identifier cannot be a parameter; it is quoted instead.
            await using var create = new NpgsqlCommand($"CREATE DATABASE \"{target.Database!.Replace("\"", "\"\"")}\"", connection);
            await create.ExecuteNonQueryAsync();
        }
        return true;
    }
}
