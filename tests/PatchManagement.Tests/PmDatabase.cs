using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Patch.Management.EFCore.Backup;
using Patch.Management.EFCore.Context;
using Patch.Management.EFCore.WindowsUpdate;

namespace PatchManagement.Tests;

/// <summary>
/// A fresh PostgreSQL database (on the server that test.sh starts, or GUARDIAN_TEST_PG) with the three
/// Patch Management contexts registered as the library registers them and migrated; dropped afterwards.
/// </summary>
public sealed class PmDatabase : IDisposable
{
    public static readonly string Server = Environment.GetEnvironmentVariable("GUARDIAN_TEST_PG")
        ?? "Host=127.0.0.1;Port=5433;Username=guardian;Password=guardian";

    public string ConnectionString { get; }
    public ServiceProvider Services { get; }

    private readonly string _name = "pm_test_" + Guid.NewGuid().ToString("N")[..12];

    public PmDatabase(bool migrate = true)
    {
        Execute($"CREATE DATABASE {_name}");
        ConnectionString = new NpgsqlConnectionStringBuilder(Server) { Database = _name }.ToString();
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { [DbProviderConfig.AppSettingsOverrideKey] = ConnectionString })
            .Build();
        Services = new ServiceCollection()
            .AddLogging()
            .AddPatchManagementDbContext(configuration, "")
            .AddWuDbContext(configuration)
            .AddBackupDbContext(configuration)
            .BuildServiceProvider();
        if (!migrate) return;
        using var scope = Services.CreateScope();
        foreach (var context in Contexts(scope.ServiceProvider))
            context.Database.Migrate();
    }

    public static DbContext[] Contexts(IServiceProvider services) =>
    [
        services.GetRequiredService<PatchManagementContext>(),
        services.GetRequiredService<WuDbContext>(),
        services.GetRequiredService<BackupDbContext>()
    ];

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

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

    /// <summary>The first column of each row of <paramref name="sql"/> on this database.</summary>
    public List<T> Query<T>(string sql) => Query<T>(ConnectionString, sql);

    /// <summary>The first column of each row of <paramref name="sql"/> on the database of <paramref name="connectionString"/>.</summary>
    public static List<T> Query<T>(string connectionString, string sql)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read()) rows.Add(reader.GetFieldValue<T>(0));
        return rows;
    }
}
