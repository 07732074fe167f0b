using Serilog;

namespace Guardian.Server.Service.Database;

/// <summary>
/// Logs what a folder of the previous version still holds for the migration to PostgreSQL.
/// </summary>
public static class LegacyInstallMigrationLog
{
    public static void Write(ILogger logger, string migrateFolder)
    {
        string[] databases = Directory.Exists(migrateFolder)
            ? Directory.GetFiles(migrateFolder, "*.db")
            : [];
        logger.Information(
            "Previous version's data folder {Folder}: {Count} database(s) waiting for the migration ({Databases})",
            migrateFolder, databases.Length, string.Join(", ", databases.Select(Path.GetFileName)));
    }
}
