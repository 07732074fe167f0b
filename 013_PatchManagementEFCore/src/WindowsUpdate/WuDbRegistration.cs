using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Patch.Management.EFCore.WindowsUpdate;

/// <summary>
/// Dependency-injection registration for the Windows Update Service data
/// layer (<see cref="WuDbContext"/> and its repositories).
/// </summary>
public static class WuDbRegistration
{
    /// <summary>
    /// Registers the <see cref="WuDbContext"/> (pooled, PostgreSQL) and its
    /// repositories.
    /// </summary>
    public static IServiceCollection AddWuDbContext(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Contexts are reset and reused across scopes, so they must hold no per-request state; 64
        // caps the number of contexts kept in the pool.
        services.AddDbContextPool<WuDbContext>(
            opt => opt.UseNpgsql(
                Patch.Management.EFCore.Context.DbProviderConfig.ResolvePostgresConnectionString(configuration),
                npg => npg.MigrationsHistoryTable(WuDbContext.MigrationsHistoryTable)),
            poolSize: 64);

        // These are singletons and must not hold a scoped context; each call opens its own scope.
        services.AddSingleton<IWuPolicyRepository, WuPolicyRepository>();
        services.AddSingleton<IWuHostInventoryRepository, WuHostInventoryRepository>();
        services.AddSingleton<IWuContentRepository, WuContentRepository>();
        services.AddSingleton<IWuTransferRepository, WuTransferRepository>();
        services.AddSingleton<IWuHostAssignmentRepository, WuHostAssignmentRepository>();
        services.AddSingleton<IWuEventRepository, WuEventRepository>();

        return services;
    }
}
