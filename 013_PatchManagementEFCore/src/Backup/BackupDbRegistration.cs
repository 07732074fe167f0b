using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Patch.Management.EFCore.Context;

namespace Patch.Management.EFCore.Backup;

/// <summary>
/// Registration for the backup server's own context.
/// Resolves the same PG connection string as the management context via
/// <see cref="DbProviderConfig.ResolvePostgresConnectionString"/>, under
/// its own migrations history table.
/// </summary>
public static class BackupDbRegistration
{
    /// <summary>
    /// Returns the same collection for chaining. The connection string is read inside the options
    /// callback, so configuration is consulted when options are built, not at this call.
    /// </summary>
    public static IServiceCollection AddBackupDbContext(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Pooled contexts are reset and reused between scopes. poolSize 32 caps how many instances
        // are kept for reuse.
        services.AddDbContextPool<BackupDbContext>(opt =>
        {
            var connectionString = DbProviderConfig.ResolvePostgresConnectionString(configuration);
            opt.UseNpgsql(connectionString, npg =>
            {
                // Keeps backup migrations apart from the management context, which resolves the
                // same database. The name must stay equal to the design-time factory's.
                npg.MigrationsHistoryTable("__EFMigrationsHistory_Backup");
            });
        }, poolSize: 32);

        return services;
    }
}
