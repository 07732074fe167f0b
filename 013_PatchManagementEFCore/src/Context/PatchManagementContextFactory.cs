using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace Patch.Management.EFCore.Context;

/// <summary>
/// Design-time factory used by EF migrations. Provider selection is only relevant at runtime.
/// </summary>
public sealed class PatchManagementContextFactory : IDesignTimeDbContextFactory<PatchManagementContext>
{
    /// <summary>
    /// The connection string is never opened. Migrations need only the provider, and
    /// SetPostgresVersion fixes the SQL dialect without asking a server. Pooling=false keeps no
    /// connection alive.
    /// </summary>
    public PatchManagementContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<PatchManagementContext>();

        // Design-time: build a Npgsql options object only.
        optionsBuilder.UseNpgsql(
            "Host=design-time-only;Database=design;Username=design;Password=design;Pooling=false",
            npg => npg.SetPostgresVersion(new Version(16, 0)));

        return new PatchManagementContext(optionsBuilder.Options);
    }
}
