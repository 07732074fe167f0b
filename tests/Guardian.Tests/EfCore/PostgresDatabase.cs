using Guardian.EfCore.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Guardian.Tests.EfCore;

/// <summary>
/// A fresh PostgreSQL database (on the server that test.sh starts, or GUARDIAN_TEST_PG) holding the
/// six server contexts, created through their migrations and dropped afterwards.
/// </summary>
public sealed class PostgresDatabase : IDisposable
{
    public static readonly string Server = Environment.GetEnvironmentVariable("GUARDIAN_TEST_PG")
        ?? "Host=127.0.0.1;Port=5433;Username=guardian;Password=guardian";

    public string ConnectionString { get; }
    public ServiceProvider Services { get; }
    public IServiceScopeFactory ScopeFactory => Services.GetRequiredService<IServiceScopeFactory>();

    private readonly string _name = "guardian_test_" + Guid.NewGuid().ToString("N")[..12];

    public PostgresDatabase()
    {
        Execute($"CREATE DATABASE {_name}");
        ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ToString();
        Services = new ServiceCollection().AddGuardianContexts(_ => ConnectionString).BuildServiceProvider();
        using var scope = ScopeFactory.CreateScope();
        foreach (var type in new[] { typeof(ClientInfoContext), typeof(ServerLogContext), typeof(EsetManifestContext),
                                     typeof(ServerSettingsContext), typeof(GeneralContext), typeof(AwarenessContext) })
            ((DbContext)scope.ServiceProvider.GetRequiredService(type)).Database.Migrate();
    }

    public void Dispose()
    {
        Services.Dispose();
        NpgsqlConnection.ClearAllPools();
        Execute($"DROP DATABASE IF EXISTS {_name} WITH (FORCE)");
    }

    /// <summary>Runs <paramref name="sql"/> on the server's postgres database.</summary>
    public static void Execute(string sql)
    {
        using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Server) { Database = "postgres" }.ToString());
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }
}
