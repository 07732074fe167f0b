using Microsoft.Extensions.Configuration;

namespace Patch.Management.EFCore.Context
{
    /// <summary>
    /// PatchManagement database provider: PostgreSQL + Npgsql. The default is a runnable connection string out of the box.
    /// </summary>
    public static class DbProviderConfig
    {
        /// <summary>
        /// Each default below is used only when ConnectionStrings:Default is missing or whitespace;
        /// an override replaces all of them at once.
        /// </summary>
        public const string PostgresHost = "localhost";
        public const int PostgresPort = 5433;

        public const string PmRoleName = "patch_management";
        public const string PmRolePassword = "<db-password>";
        public const string PmDatabaseName = "albetro_patch_management";

        public const string AppSettingsOverrideKey = "ConnectionStrings:Default";

        /// <summary>
        /// Resolves the active PostgreSQL connection string: appsettings override if set, else the compiled-in default.
        /// Always includes pool tuning.
        /// </summary>
        public static string ResolvePostgresConnectionString(IConfiguration configuration)
        {
            // Reads the "Default" entry of the ConnectionStrings section. An empty or
            // whitespace-only value counts as unset.
            string? fromConfig = configuration[AppSettingsOverrideKey];
            if (!string.IsNullOrWhiteSpace(fromConfig))
                return ApplyPoolDefaults(fromConfig);

            var conn = $"Host={PostgresHost};Port={PostgresPort};" +
                       $"Database={PmDatabaseName};Username={PmRoleName};Password={PmRolePassword}";
            return ApplyPoolDefaults(conn);
        }

        /// <summary>Appends explicit Maximum Pool Size + Connection Idle Lifetime if not already present.</summary>
        private static string ApplyPoolDefaults(string conn)
        {
            // Both keyword spellings are checked, case-insensitively, so a pool size the caller
            // set is kept. Example: "Host=h;Port=5433;" becomes "Host=h;Port=5433;Maximum Pool
            // Size=200;Connection Idle Lifetime=60".
            if (!conn.Contains("Maximum Pool Size", StringComparison.OrdinalIgnoreCase)
                && !conn.Contains("MaxPoolSize", StringComparison.OrdinalIgnoreCase))
                conn = conn.TrimEnd(';') + ";Maximum Pool Size=200";

            // Npgsql reads this value in seconds. An existing setting wins.
            if (!conn.Contains("Connection Idle Lifetime", StringComparison.OrdinalIgnoreCase))
                conn = conn.TrimEnd(';') + ";Connection Idle Lifetime=60";

            return conn;
        }
    }
}
