using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql.EntityFrameworkCore.PostgreSQL;

namespace Patch.Management.EFCore.WindowsUpdate;

/// <summary>
/// Design-time factory for the <see cref="WuDbContext"/> migration stream.
/// Targets PostgreSQL; the design-time connection string is placeholder-only.
/// </summary>
public sealed class WuDbContextFactory : IDesignTimeDbContextFactory<WuDbContext>
{
    public WuDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<WuDbContext>();
        const string connectionString =
            "Host=design-time-only;Database=design;Username=design;Password=design;Pooling=false";

        optionsBuilder.UseNpgsql(connectionString, npg =>
        {
            // Pins generated SQL to PostgreSQL 16 so the tooling never needs a reachable server.
            npg.SetPostgresVersion(new Version(16, 0));
            // Must match the runtime registration, or migrations would be recorded in the default
            // history table used by the patch context.
            npg.MigrationsHistoryTable(WuDbContext.MigrationsHistoryTable);
        });

        return new WuDbContext(optionsBuilder.Options);
    }
}
