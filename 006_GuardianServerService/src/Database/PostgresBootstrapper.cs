using System.Net.Sockets;
using System.ServiceProcess;
using Guardian.Core.Secrets;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Serilog;

namespace Guardian.Server.Service.Database;

/// <summary>
/// Makes the server's database reachable before any context touches it: on Windows the bundled
/// PostgreSQL service is started, then the server is waited for and the database of the
/// connection string (<see cref="DbConnectionResolver"/>) is created when it does not exist yet.
/// </summary>
public sealed class PostgresBootstrapper
{
    private const string PostgresServiceName = "guardian-postgres";
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(60);

    private readonly ILogger _logger = Log.ForContext<PostgresBootstrapper>();
    private readonly NpgsqlConnectionStringBuilder _target;

    public PostgresBootstrapper(ISecretStore secrets, IConfiguration config)
    {
        _target = new NpgsqlConnectionStringBuilder(new DbConnectionResolver(secrets, config).Resolve());
    }

    public async Task EnsureProvisionedAsync()
    {
        if (OperatingSystem.IsWindows())
        {
            EnsureServiceRunning();
        }

        await WaitForPortAsync();

        try
        {
            await using NpgsqlConnection connection = new(_target.ConnectionString);
            await connection.OpenAsync();
            return;
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.InvalidCatalogName)
        {
            _logger.Information("Database '{Database}' does not exist yet — creating it.", _target.Database);
        }

        // The server's own login creates the database, from the maintenance database.
        NpgsqlConnectionStringBuilder maintenance = new(_target.ConnectionString) { Database = "postgres", Pooling = false };
        await using (NpgsqlConnection connection = new(maintenance.ConnectionString))
        {
            await connection.OpenAsync();
            // An identifier cannot be a parameter; it is quoted instead.
            await using NpgsqlCommand create = new($"CREATE DATABASE \"{_target.Database!.Replace("\"", "\"\"")}\"", connection);
            await create.ExecuteNonQueryAsync();
        }
        _logger.Information("Database '{Database}' created.", _target.Database);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void EnsureServiceRunning()
    {
        try
        {
            using ServiceController service = new(PostgresServiceName);
            if (service.Status is ServiceControllerStatus.Running) return;
            if (service.Status is ServiceControllerStatus.StopPending)
            {
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            if (service.Status is not ServiceControllerStatus.StartPending)
            {
                _logger.Information("Starting {Service}…", PostgresServiceName);
                service.Start();
            }
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        }
        catch (InvalidOperationException ex)
        {
            // Not installed (or not startable): a PostgreSQL of its own may still serve the
            // connection string, which the port wait below tells.
            _logger.Warning("Postgres service '{Service}' could not be started: {Message}", PostgresServiceName, ex.Message);
        }
    }

    private async Task WaitForPortAsync()
    {
        DateTime deadline = DateTime.UtcNow + ReadyTimeout;
        while (true)
        {
            try
            {
                using TcpClient tcp = new();
                await tcp.ConnectAsync(_target.Host!, _target.Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(1000);
            }
        }
    }
}
