using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using Guardian.Core.Helpers;
using Guardian.Core.Secrets;
using Guardian.EfCore.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Quartz;
using Serilog;

namespace Guardian.Server.Service.Database
{
    /// <summary>
    /// Wartet bis die Datenbank erreichbar ist, legt sie bei Bedarf an und
    /// führt die EF-Migrations aller Kontexte aus.
    ///
    /// Reihenfolge ist wichtig: nur wenn alle sechs Migrations durchgelaufen
    /// sind, wird <see cref="DbReadyState.Signal"/> aufgerufen.
    ///
    /// Die <see cref="DbReadyState.Failure"/>-Bilanz zählt jeden
    /// fehlgeschlagenen Versuch.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class DbBootstrapHostedService : BackgroundService
    {
        /// <summary>
        /// If the entry assembly is unknown, the directory is null and the path becomes just
        /// "/db/".
        /// </summary>
        private static readonly string DbPath = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) + "/db/";

        private readonly IServiceProvider _services;
        private readonly DbReadyState _ready;
        private readonly ILogger _logger;

        public DbBootstrapHostedService(
            IServiceProvider services,
            DbReadyState ready)
        {
            _services = services;
            _ready = ready;
            _logger = Log.ForContext(MethodBase.GetCurrentMethod()?.DeclaringType!);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Backoff: schnell starten falls die Datenbank schon da ist,
            // ansonsten retry-loop bis Migrations durch sind. Nach jedem
            // fehlgeschlagenen Versuch wächst die Wartezeit um den Faktor 1.5
            // bis zu 60s.
            TimeSpan delay = TimeSpan.FromSeconds(5);
            TimeSpan maxDelay = TimeSpan.FromSeconds(60);

            BootstrapFailureTracker failures = _ready.Failure;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Each attempt builds a fresh scope and repeats provisioning and all
                    // migrations from the first context.
                    await RunOnceAsync(stoppingToken);

                    if (failures.Attempts > 0)
                    {
                        _logger.Information(
                            "Guardian DB ready after {Attempts} failed attempt(s) — bootstrap signalled, scheduler can proceed.",
                            failures.Attempts);
                    }
                    else
                    {
                        _logger.Information(
                            "Guardian DB ready — bootstrap signalled, scheduler can proceed.");
                    }

                    // Signal comes only after every migration and the SQLite import succeeded.
                    // Waiters stay blocked through all failed attempts.
                    _ready.Signal();

                    // Eine offene Altstand-Migration prüft dieser Service
                    // selbst nach, bis sie durch ist. Sobald die Daten lesbar
                    // sind, startet sich der Dienst neu, sofern Windows ihn
                    // danach wieder hochfährt.
                    await RetryPendingMigrationAsync(stoppingToken);

                    // After the pending-migration loop ends, the service returns and no further
                    // bootstrap runs.
                    return;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation mid-attempt exits without signalling, so waiters stay blocked
                    // until their own token fires.
                    return;
                }
                catch (Exception ex)
                {
                    // Attempts is read before RecordFailure records this failure, hence the +1 to
                    // name the current attempt.
                    _logger.Warning(ex,
                        "Guardian bootstrap attempt {Attempt} failed — retrying in {Delay}s.",
                        failures.Attempts + 1, delay.TotalSeconds);

                    if (failures.RecordFailure(ex.Message, DateTimeOffset.UtcNow))
                    {
                        _logger.Error(
                            "Guardian database bootstrap has failed {Attempts} times since {Since:u} and the server has no usable database — every request answers 503. It keeps retrying every {Delay}s. Last error: {Error}",
                            failures.Attempts, failures.FailingSince, maxDelay.TotalSeconds, ex.Message);
                    }
                }

                try
                {
                    await Task.Delay(delay, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                if (delay < maxDelay)
                {
                    // Starting at 5s, the waits run 5, 7.5, 11.25, 16.9, 25.3, 38.0 and 57.0, then
                    // stay at 60s.
                    delay = TimeSpan.FromSeconds(Math.Min(maxDelay.TotalSeconds, delay.TotalSeconds * 1.5));
                }
            }
        }

        private Task RetryPendingMigrationAsync(CancellationToken stoppingToken)
        {
            IConfigStore configStore = _services.GetRequiredService<IConfigStore>();

            // A restart is only attempted when running as a Windows service whose recovery
            // restarts it on failure. Environment.Exit is handed to PlannedRestart as the way to
            // end the process, relying on that recovery to start it again.
            return PendingMigrationRetry.RunAsync(
                () => configStore.Exists("DbMigrationPending"),
                ReadAltstandAsync,
                () => WindowsServiceHelpers.IsWindowsService() && Helpers.ServiceRecovery.RestartsOnFailure(Program.ServiceName),
                () => Helpers.PlannedRestart.RunAsync(
                    "the previous version's data can be read now and is merged at start, before the server serves again",
                    _services.GetService<Ingest.LogIngestQueue>(),
                    _services.GetService<ISchedulerFactory>(),
                    _logger,
                    Environment.Exit,
                    null,
                    null,
                    stoppingToken),
                Task.Delay,
                _logger,
                stoppingToken);

            Task<bool> ReadAltstandAsync(CancellationToken ct)
            {
                using IServiceScope scope = _services.CreateScope();

                LegacyDatabaseCheck? legacyDatabase = scope.ServiceProvider.GetService<LegacyDatabaseCheck>();
                if (legacyDatabase is null)
                {
                    // Without a registered LegacyDatabaseCheck the data never counts as readable.
                    // The loop then keeps checking hourly while the pending flag stays set, and
                    // never restarts.
                    return Task.FromResult(false);
                }

                foreach (string migrateFolder in legacyDatabase.MigrateFolders())
                {
                    // Each hourly check writes the migration log again for every folder.
                    LegacyInstallMigrationLog.Write(_logger, migrateFolder);
                }

                IReadOnlyList<string> uncopied = legacyDatabase.Uncopied();
                if (uncopied.Count > 0)
                {
                    _logger.Error(
                        "The previous version's database(s) {Databases} are still out of reach, so the migration to Postgres still waits; a reboot frees them. Checked again in {Interval}.",
                        string.Join(", ", uncopied), PendingMigrationRetry.Interval);
                }

                // Readable only when nothing is left uncopied, so an empty list allows the
                // restart.
                return Task.FromResult(uncopied.Count == 0);
            }
        }

        private async Task RunOnceAsync(CancellationToken ct)
        {
            using IServiceScope scope = _services.CreateScope();
            IServiceProvider sp = scope.ServiceProvider;

            // Provision MUSS vor jeder EF-Operation laufen.
            PostgresBootstrapper bootstrapper = new(sp.GetRequiredService<ISecretStore>(), sp.GetRequiredService<IConfiguration>());
            await bootstrapper.EnsureProvisionedAsync();

            // Probe-Connection: öffnet und schließt die Verbindung des
            // GeneralContext einmal, bevor die Migrations laufen.
            GeneralContext? probeCtx = sp.GetRequiredService<GeneralContext>();
            await probeCtx.Database.OpenConnectionAsync(ct);
            await probeCtx.Database.CloseConnectionAsync();

            // A throw here skips the remaining contexts and the import. The next attempt starts
            // over, and Migrate skips migrations already recorded as applied.
            MigrateOrThrow(sp.GetRequiredService<ClientInfoContext>(), "clientInfo");
            MigrateOrThrow(sp.GetRequiredService<ServerLogContext>(), "serverLog");
            MigrateOrThrow(sp.GetRequiredService<EsetManifestContext>(), "esetManifest");
            MigrateOrThrow(sp.GetRequiredService<ServerSettingsContext>(), "serverSettings");
            MigrateOrThrow(sp.GetRequiredService<GeneralContext>(), "general");
            MigrateOrThrow(sp.GetRequiredService<AwarenessContext>(), "awareness");

            // Nach den Migrations: Tabellen existieren jetzt sicher, erst
            // dann werden die SQLite-Altdaten übernommen.
            await SqliteToPostgresMigrator.RunIfNeeded(sp, DbPath);
        }

        /// <summary>
        /// Legt einen pro-Kontext-Schema sicher an. Zwei Schritte:
        ///
        /// 1) <c>context.Database.Migrate()</c> standardmäßig laufen lassen.
        /// 2) Fehlt danach die erwartete Tabelle, wird die
        ///    <c>__EFMigrationsHistory</c> gelöscht und <c>Migrate()</c>
        ///    nochmal gefahren. Fehlt die Tabelle auch dann noch, wird eine
        ///    Exception geworfen.
        /// </summary>
        private static void MigrateOrThrow(DbContext ctx, string schemaName)
        {
            Log.Logger.Information("Migrate '{Schema}': starting", schemaName);
            ctx.Database.Migrate();

            (bool applied, string probedTable) = SchemaLooksApplied(ctx);
            Log.Logger.Information(
                "Migrate '{Schema}': post-check probedTable={Table} exists={Ok}",
                schemaName, probedTable, applied);
            if (applied)
            {
                return;
            }

            Log.Logger.Warning(
                "Schema '{Schema}' has migration history but table '{Table}' missing — wiping history and re-migrating.",
                schemaName, probedTable);

            // Dropping the history table makes the next Migrate treat every migration as unapplied
            // and run them all again. If one of them fails against objects that already exist,
            // Migrate throws and the whole bootstrap attempt is retried.
            ctx.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS \"__EFMigrationsHistory\"");

            ctx.Database.Migrate();

            (bool healed, _) = SchemaLooksApplied(ctx);
            Log.Logger.Information(
                "Migrate '{Schema}': post-heal check exists={Ok}",
                schemaName, healed);
            // This throw counts as a failed bootstrap attempt and is retried with backoff.
            if (!healed)
            {
                throw new InvalidOperationException(
                    $"Schema '{schemaName}' still missing tables after forced re-migrate.");
            }
        }

        /// <summary>
        /// Prüft ob die erste Entity des Kontexts mit Tabelle und
        /// Primärschlüssel als Tabelle im Schema existiert.
        /// </summary>
        private static (bool ok, string probedTable) SchemaLooksApplied(DbContext ctx)
        {
            IEntityType? firstEntity = ctx.Model.GetEntityTypes()
                .FirstOrDefault(t => !string.IsNullOrEmpty(t.GetTableName()) && t.FindPrimaryKey() is not null);
            if (firstEntity is null)
            {
                // A context with no keyed, table-mapped entity counts as applied, so it is never
                // healed.
                return (true, "<no-entities>");
            }

            string tableName = firstEntity.GetTableName()!;
            // An entity without an explicit schema is looked up in "public".
            string tableSchema = firstEntity.GetSchema() ?? "public";
            string sql = "SELECT EXISTS (SELECT 1 FROM information_schema.tables WHERE table_schema = @schema AND table_name = @table)";

            DbConnection connection = ctx.Database.GetDbConnection();
            // Migrate may leave the connection closed, so the check opens it itself.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            using DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;

            DbParameter schemaParameter = cmd.CreateParameter();
            schemaParameter.ParameterName = "schema";
            schemaParameter.Value = tableSchema;
            cmd.Parameters.Add(schemaParameter);

            DbParameter tableParameter = cmd.CreateParameter();
            tableParameter.ParameterName = "table";
            tableParameter.Value = tableName;
            cmd.Parameters.Add(tableParameter);

            object? result = cmd.ExecuteScalar();

            // Any result other than true, including null or DBNull, counts as a missing table and
            // triggers the heal.
            bool ok = result is bool b && b;
            return (ok, $"{tableSchema}.{tableName}");
        }
    }

    /// <summary>
    /// Baut den ADO-Connection-String für EF Core und Server-Code aus
    /// Secret-Store, Konfiguration oder lokalem Fallback und ergänzt
    /// Pool-Größen sowie den Verbindungs-Timeout.
    /// </summary>
    public sealed class DbConnectionResolver
    {
        private const string SecretKey = "DbConnectionString";
        private const string ConfigKey = "Db:ConnectionString";

        private readonly ISecretStore _secrets;
        private readonly IConfiguration _config;

        public DbConnectionResolver(ISecretStore secrets, IConfiguration config)
        {
            _secrets = secrets;
            _config = config;
        }

        /// <summary>
        /// Precedence is secret store, then configuration, then the local default. Whitespace-only
        /// values count as unset.
        /// </summary>
        public string Resolve()
        {
            string? secretValue = _secrets.Get(SecretKey);
            if (!string.IsNullOrWhiteSpace(secretValue))
            {
                return EnsurePoolSizing(secretValue);
            }

            string? configValue = _config[ConfigKey];
            if (!string.IsNullOrWhiteSpace(configValue))
            {
                return EnsurePoolSizing(configValue);
            }

            // Letzter Fallback: lokaler Postgres.
            return EnsurePoolSizing("Host=localhost;Port=5433;Database=guardian;Username=guardian;Password=<db-password>");
        }

        /// <summary>
        /// Setzt Pool- und Timeout-Defaults, falls der Connection-String
        /// sie nicht selbst angibt: Max Pool 300, Min Pool 20 und
        /// Verbindungs-Timeout 30s.
        /// </summary>
        private static string EnsurePoolSizing(string raw)
        {
            Npgsql.NpgsqlConnectionStringBuilder builder = new(raw);
            // Only missing keys get defaults; an explicit value, even a smaller one, is kept.
            if (!builder.ContainsKey("Maximum Pool Size")) builder.MaxPoolSize = 300;
            if (!builder.ContainsKey("Minimum Pool Size")) builder.MinPoolSize = 20;
            if (!builder.ContainsKey("Timeout")) builder.Timeout = 30;
            return builder.ToString();
        }
    }

    /// <summary>
    /// Synchronisations-Handshake zwischen <see cref="DbBootstrapHostedService"/> und
    /// den Diensten, die auf eine nutzbare Datenbank warten. Der signalisierte
    /// Zustand bleibt für den Prozess-Lebenszyklus erhalten.
    ///
    /// Zusätzlich hält das State den Verlauf fehlgeschlagener Bootstrap-Versuche
    /// im <see cref="BootstrapFailureTracker"/>.
    /// </summary>
    public sealed class DbReadyState
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the waiters' continuations off the thread that
        /// calls Signal. The bootstrap loop therefore goes on to the retry wait without running
        /// them inline.
        /// </summary>
        private readonly TaskCompletionSource<bool> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public bool IsReady => _ready.Task.IsCompletedSuccessfully;

        public Task WaitAsync(CancellationToken ct)
        {
            if (_ready.Task.IsCompletedSuccessfully)
            {
                return Task.CompletedTask;
            }

            // The token cancels only this wait, never the ready state itself.
            return _ready.Task.WaitAsync(ct);
        }

        /// <summary>
        /// Bilanz der fehlgeschlagenen Bootstrap-Versuche.
        /// </summary>
        public BootstrapFailureTracker Failure { get; } = new();

        public void Signal()
        {
            // The failure history is reset before the waiters are released.
            Failure.RecordSuccess();
            // TrySetResult makes a second Signal harmless. Once set, the ready state never
            // reverts.
            _ready.TrySetResult(true);
        }
    }

    /// <summary>
    /// Liefert die noch nicht kopierten Datenbanken der Vorversion und die
    /// Migrationsordner des Altstands.
    /// </summary>
    public sealed class LegacyDatabaseCheck
    {
        private readonly Func<IReadOnlyList<string>> _uncopied;
        private readonly Func<IReadOnlyList<string>>? _migrateFolders;

        public LegacyDatabaseCheck(Func<IReadOnlyList<string>> uncopied, Func<IReadOnlyList<string>>? migrateFolders = null)
        {
            // uncopied is required. migrateFolders may be omitted and then yields no folders.
            _uncopied = uncopied ?? throw new ArgumentNullException(nameof(uncopied));
            _migrateFolders = migrateFolders;
        }

        /// <summary>
        /// A null list from the delegate becomes empty, which the caller reads as nothing left to
        /// copy.
        /// </summary>
        public IReadOnlyList<string> Uncopied() => _uncopied() ?? Array.Empty<string>();

        public IReadOnlyList<string> MigrateFolders() => _migrateFolders?.Invoke() ?? Array.Empty<string>();
    }

    /// <summary>
    /// Holt eine ausstehende Übernahme des Altstands nach. Solange sie
    /// aussteht, wird alle <see cref="Interval"/> geprüft, ob die Daten der
    /// Vorversion lesbar sind. Ist das der Fall und kann der Dienst neu
    /// gestartet werden, wird er neu gestartet; sonst wird ein Fehler
    /// protokolliert.
    /// </summary>
    public static class PendingMigrationRetry
    {
        /// <summary>
        /// Abstand zwischen zwei Prüfungen.
        /// </summary>
        public static readonly TimeSpan Interval = TimeSpan.FromHours(1);

        public static async Task RunAsync(
            Func<bool> isPending,
            Func<CancellationToken, Task<bool>> dataReadable,
            Func<bool> canRestart,
            Func<Task> restart,
            Func<TimeSpan, CancellationToken, Task> delay,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            // isPending is read again each round. If nothing is pending the method returns at
            // once; otherwise the first readability check comes a full Interval after the database
            // was signalled ready.
            while (!cancellationToken.IsCancellationRequested && isPending())
            {
                try
                {
                    await delay(Interval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                try
                {
                    bool readable = await dataReadable(cancellationToken);
                    if (!readable)
                    {
                        continue;
                    }

                    if (canRestart())
                    {
                        logger.Information("The previous version's data can be read now; restarting the service so it is merged before the server serves again");
                        await restart();
                        // The loop ends once restart returns, so the restart is attempted at most
                        // once.
                        break;
                    }

                    // This Error repeats every Interval for as long as the migration stays pending
                    // and the data stays readable.
                    logger.Error("The previous version's data can be read now, but this service is not set to be restarted by Windows on exit. Restart the service to complete the migration; until then the server settings sync with the portal waits");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during a check ends the loop as well.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is only logged, and the loop continues with the next wait.
                    logger.Warning(ex, "Checking the pending migration of the previous version's data failed; next check in {Interval}", Interval);
                }
            }
        }
    }
}
