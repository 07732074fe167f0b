/*
 * Brings up a local PostgreSQL Windows service and makes sure the application's login role and
 * database exist and accept a runtime login. EnsureProvisionedAsync first asks, through the
 * replaceable RoleExists and RuntimeConnect delegates, whether the role exists and whether a
 * runtime login works, and returns early when it does. Otherwise it checks that the service is
 * installed, starts it, and waits for the TCP port. Then, as the super-user, it sets up the role
 * before the database, because the database is created with that role as owner. A final runtime
 * login decides the result, and most failures are logged as critical and yield false.
 */
using Microsoft.Extensions.Logging;
using Npgsql;
using System.Net.Sockets;
using System.ServiceProcess;

namespace Patch.Management.Server.Database;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PostgresBootstrapper
{
    private const string PostgresServiceName = "guardian-postgres";
    private const string Host = "localhost";
    /// <summary>
    /// 5433 rather than PostgreSQL's default 5432; every connection and the TCP readiness probe use
    /// this port.
    /// </summary>
    private const int Port = 5433;
    private const string PostgresSuperUser = "postgres";
    private const string PostgresInstallerPassword = "<postgres-installer-password>";
    private const string PmRoleName = "patch_management";
    private const string PmRolePassword = "<pm-role-password>";
    private const string PmDatabaseName = "albetro_patch_management";
    /// <summary>
    /// Bounds only the TCP port wait; the service status waits in EnsureServiceRunning have their
    /// own 30-second limits.
    /// </summary>
    private const int ReadyTimeoutSeconds = 60;

    private readonly ILogger<PostgresBootstrapper> _logger;

    public PostgresBootstrapper(ILogger<PostgresBootstrapper> logger)
    {
        _logger = logger;
        // The delegates default to the real checks; EnsureProvisionedAsync calls only through
        // them, so code in the same assembly can swap them out.
        RoleExists = PmRoleExistsAsync;
        RuntimeConnect = TryRuntimeConnectAsync;
        ServiceInstalled = IsServiceInstalled;
    }

    /// <summary>
    /// Three-valued: true or false when the super-user could query pg_roles, null when that query
    /// could not be run at all.
    /// </summary>
    internal Func<Task<bool?>> RoleExists { get; set; }

    internal Func<Task<bool>> RuntimeConnect { get; set; }

    internal Func<string, bool> ServiceInstalled { get; set; }

    public async Task<bool> EnsureProvisionedAsync()
    {
        // Only a definite false skips the runtime probe; an unknown answer (null) still tries the
        // runtime login first.
        switch (await RoleExists())
        {
            case false:
                _logger.LogInformation(
                    "PM role '{Role}' does not exist yet (first start after the install or the upgrade from PM 1.x) — provisioning it.",
                    PmRoleName);
                break;

            // Reached for true and null; a failed runtime login falls through to full provisioning
            // rather than returning.
            default:
                if (await RuntimeConnect())
                {
                    _logger.LogInformation("PM database reachable — bootstrap skipped.");
                    return true;
                }
                break;
        }

        // Ends early here because starting or connecting would fail anyway if the service is
        // missing.
        if (!ServiceInstalled(PostgresServiceName))
        {
            _logger.LogCritical(
                "Postgres service '{Service}' is not installed.",
                PostgresServiceName);
            return false;
        }

        try
        {
            // WaitForStatus timeouts and Start failures surface as exceptions here and become a
            // false result.
            EnsureServiceRunning();
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Could not start Postgres service.");
            return false;
        }

        // Throws TimeoutException if nothing accepts a TCP connection before the deadline; that
        // exception is not caught in this method.
        await WaitForPortAsync(TimeSpan.FromSeconds(ReadyTimeoutSeconds));

        try
        {
            // Connects to the maintenance database named like the super-user, since the
            // application database may not exist yet; Timeout is in seconds.
            var superConnString = new NpgsqlConnectionStringBuilder
            {
                Host = Host,
                Port = Port,
                Username = PostgresSuperUser,
                Password = PostgresInstallerPassword,
                Database = PostgresSuperUser,
                Timeout = 5
            }.ToString();

            await using var conn = new NpgsqlConnection(superConnString);
            await conn.OpenAsync();
            // The role must exist before EnsureDatabaseAsync, which creates or re-owns the
            // database with that role as owner.
            await EnsureRoleAsync(conn);
            await EnsureDatabaseAsync(conn);
            _logger.LogInformation(
                "PM role '{Role}' and database '{Db}' provisioned.",
                PmRoleName, PmDatabaseName);
        }
        catch (Exception ex) when (ex is PostgresException or NpgsqlException)
        {
            // The recovery hint logs the role password as a mask instead of the real value.
            _logger.LogCritical(
                ex,
                "Failed to provision PM role/database. Postgres super-user '{User}' with installer password must be reachable. " +
                "Manual recovery: psql -h {Host} -p {Port} -U {User} -d postgres -c \"CREATE ROLE {Role} LOGIN PASSWORD '{Pw}'; CREATE DATABASE {Db} OWNER {Role};\"",
                PostgresSuperUser, Host, Port, PmRoleName, "****", PmDatabaseName);
            return false;
        }

        // A second runtime probe confirms the grants and password now work for the application's
        // own login.
        if (!await RuntimeConnect())
        {
            _logger.LogCritical(
                "PM provisioned but runtime connection still fails — see Postgres logs.");
            return false;
        }

        return true;
    }

    private async Task<bool?> PmRoleExistsAsync()
    {
        try
        {
            var superConnString = new NpgsqlConnectionStringBuilder
            {
                Host = Host,
                Port = Port,
                Username = PostgresSuperUser,
                Password = PostgresInstallerPassword,
                Database = PostgresSuperUser,
                Timeout = 5
            }.ToString();

            await using var conn = new NpgsqlConnection(superConnString);
            await conn.OpenAsync();
            await using var check = new NpgsqlCommand(
                "SELECT 1 FROM pg_roles WHERE rolname = $1", conn);
            check.Parameters.AddWithValue(PmRoleName);

            // ExecuteScalarAsync yields null when no row matches, so a non-null result means the
            // role is present.
            return await check.ExecuteScalarAsync() is not null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(
                "The Postgres super-user cannot tell whether role '{Role}' exists: {Message}",
                PmRoleName, ex.Message);
            // Any failure, such as the server being down or a rejected super-user password, is
            // reported as unknown rather than absent.
            return null;
        }
    }

    /// <summary>
    /// Logs in as the application role and touches the migrations history table, so a login that
    /// works but lacks privileges still counts as not ready.
    /// </summary>
    private async Task<bool> TryRuntimeConnectAsync()
    {
        try
        {
            var connString = new NpgsqlConnectionStringBuilder
            {
                Host = Host,
                Port = Port,
                Username = PmRoleName,
                Password = PmRolePassword,
                Database = PmDatabaseName,
                Timeout = 5
            }.ToString();

            await using var conn = new NpgsqlConnection(connString);
            await conn.OpenAsync();

            try
            {
                await using var cmd = new NpgsqlCommand(
                    "SELECT 1 FROM \"__EFMigrationsHistory\" LIMIT 1", conn);
                _ = await cmd.ExecuteScalarAsync();
                return true;
            }
            catch (PostgresException ex) when (ex.SqlState == "42501")
            {
                return false;
            }
            catch (PostgresException ex) when (ex.SqlState == "42P01")
            {
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    private static bool IsServiceInstalled(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            // ServiceController reports a missing service only when Status is read, which throws
            // InvalidOperationException.
            _ = sc.Status;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private void EnsureServiceRunning()
    {
        using var sc = new ServiceController(PostgresServiceName);
        switch (sc.Status)
        {
            case ServiceControllerStatus.Running:
                return;
            case ServiceControllerStatus.StartPending:
                _logger.LogInformation(
                    "{Service} already StartPending — waiting for Running.",
                    PostgresServiceName);
                break;
            // A stopping service cannot be started until it is fully Stopped, so it waits up to 30
            // seconds before calling Start.
            case ServiceControllerStatus.StopPending:
                _logger.LogInformation(
                    "{Service} is StopPending — waiting for Stopped before restart.",
                    PostgresServiceName);
                sc.WaitForStatus(
                    ServiceControllerStatus.Stopped,
                    TimeSpan.FromSeconds(30));
                _logger.LogInformation(
                    "Starting {Service}…",
                    PostgresServiceName);
                sc.Start();
                break;
            // Covers Stopped and any other state not handled above.
            default:
                _logger.LogInformation(
                    "Starting {Service}…",
                    PostgresServiceName);
                sc.Start();
                break;
        }

        // Also reached from StartPending; throws a service TimeoutException if Running is not
        // reached in 30 seconds.
        sc.WaitForStatus(
            ServiceControllerStatus.Running,
            TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Polls about once per second: with the 60-second timeout that is roughly 60 attempts, fewer
    /// if each connect attempt itself takes time.
    /// </summary>
    private async Task WaitForPortAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(Host, Port);
                return;
            }
            catch
            {
                await Task.Delay(1000);
            }
        }
        throw new System.TimeoutException($"Postgres did not accept connections on {Host}:{Port} within {timeout.TotalSeconds}s.");
    }

    /// <summary>
    /// An existing role keeps its attributes but gets its password reset, so a changed
    /// PmRolePassword takes effect on the next provisioning.
    /// </summary>
    private async Task EnsureRoleAsync(NpgsqlConnection super)
    {
        object? existing;
        await using (var check = new NpgsqlCommand(
            "SELECT 1 FROM pg_roles WHERE rolname = $1", super))
        {
            check.Parameters.AddWithValue(PmRoleName);
            existing = await check.ExecuteScalarAsync();
        }

        if (existing is not null)
            await ExecAsync(super, $"ALTER ROLE \"{PmRoleName}\" WITH PASSWORD {Quote(PmRolePassword)}");
        else
        {
            _logger.LogInformation("Creating role '{Role}'", PmRoleName);
            await ExecAsync(super, $"CREATE ROLE \"{PmRoleName}\" LOGIN PASSWORD {Quote(PmRolePassword)}");
        }
    }

    /// <summary>
    /// A freshly created database is owned by the role from the start; only an existing one needs
    /// ownership and grants reasserted object by object.
    /// </summary>
    private async Task EnsureDatabaseAsync(NpgsqlConnection super)
    {
        var created = false;
        await using (var check = new NpgsqlCommand(
            "SELECT 1 FROM pg_database WHERE datname = $1", super))
        {
            check.Parameters.AddWithValue(PmDatabaseName);
            var existing = await check.ExecuteScalarAsync();

            if (existing is null)
            {
                _logger.LogInformation("Creating database '{Db}' owned by '{Role}'", PmDatabaseName, PmRoleName);
                await ExecAsync(super, $"CREATE DATABASE \"{PmDatabaseName}\" OWNER \"{PmRoleName}\"");
                created = true;
            }
        }

        // Runs in both cases, so a database that exists but belongs to another role is handed to
        // the application role.
        await ExecAsync(super, $"ALTER DATABASE \"{PmDatabaseName}\" OWNER TO \"{PmRoleName}\"");

        if (!created)
        {
            // Grants on schema objects only apply inside the target database, so a second
            // super-user connection is opened there.
            var inDbString = new NpgsqlConnectionStringBuilder(super.ConnectionString)
            {
                Database = PmDatabaseName
            }.ToString();

            await using var inDb = new NpgsqlConnection(inDbString);
            await inDb.OpenAsync();
            await ExecAsync(inDb, $"GRANT ALL ON SCHEMA public TO \"{PmRoleName}\"");
            await ExecAsync(inDb, $"GRANT ALL ON ALL TABLES IN SCHEMA public TO \"{PmRoleName}\"");
            await ExecAsync(inDb, $"GRANT ALL ON ALL SEQUENCES IN SCHEMA public TO \"{PmRoleName}\"");

            await ExecAsync(inDb, $"DO $$DECLARE r record; BEGIN FOR r IN SELECT tablename FROM pg_tables WHERE schemaname='public' AND tableowner <> '{PmRoleName}' LOOP EXECUTE format('ALTER TABLE public.%I OWNER TO \"{PmRoleName}\"', r.tablename); END LOOP; END$$");

            _logger.LogInformation("Re-asserted ownership of '{Db}' objects to '{Role}'.", PmDatabaseName, PmRoleName);
        }
    }

    private static async Task ExecAsync(NpgsqlConnection conn, string sql)
    {
        await using var cmd = new NpgsqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Doubles embedded single quotes and wraps the result as a SQL literal, e.g. ab'c becomes
    /// 'ab''c'.
    /// </summary>
    private static string Quote(string raw) => "'" + raw.Replace("'", "''") + "'";
}
