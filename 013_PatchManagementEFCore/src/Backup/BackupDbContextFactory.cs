using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Patch.Management.EFCore.Backup;

/// <summary>
/// Design-time factory for <see cref="BackupDbContext"/>, used by
/// <c>dotnet ef migrations</c> to discover a constructible context.
/// The connection string is never used at design time.
/// </summary>
public sealed class BackupDbContextFactory : IDesignTimeDbContextFactory<BackupDbContext>
{
    /// <summary>
    /// The args are ignored. Runtime pooling settings do not matter here, so this host is never
    /// resolved.
    /// </summary>
    public BackupDbContext CreateDbContext(string[] args)
    {
        // Pinned server version and the backup history table, so
        // `dotnet ef migrations script` emits stable SQL.
        const string designTimeConnection =
            "Host=design-time-only;Database=design;Username=design;Password=design;Pooling=false";

        var builder = new DbContextOptionsBuilder<BackupDbContext>();
        builder.UseNpgsql(designTimeConnection, npg =>
        {
            // Pins the SQL dialect to PostgreSQL 16, so a scripted migration does not depend on
            // which server is reachable when it is generated.
            npg.SetPostgresVersion(new Version(16, 0));
            // Must match the name in BackupDbRegistration. Otherwise runtime and design time would
            // track applied migrations in different tables.
            npg.MigrationsHistoryTable("__EFMigrationsHistory_Backup");
        });
        return new BackupDbContext(builder.Options);
    }
}
