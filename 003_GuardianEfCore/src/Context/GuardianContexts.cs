using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.EfCore.Context;

/// <summary>
/// Registers the six PostgreSQL contexts of the server. Each keeps its migration history in its own
/// schema, so resetting one context's history leaves the others alone.
/// </summary>
public static class GuardianContexts
{
    public static IServiceCollection AddGuardianContexts(this IServiceCollection services, Func<IServiceProvider, string> connectionString)
    {
        Add<ServerLogContext>("serverLog");
        Add<ServerSettingsContext>("serverSettings");
        Add<ClientInfoContext>("clientInfo");
        Add<EsetManifestContext>("esetManifest");
        Add<GeneralContext>("general");
        Add<AwarenessContext>("awareness");
        return services;

        void Add<TContext>(string schema) where TContext : DbContext =>
            services.AddDbContext<TContext>((sp, options) => options.UseNpgsql(connectionString(sp),
                npgsql => npgsql.MigrationsHistoryTable("__EFMigrationsHistory", schema)));
    }
}
