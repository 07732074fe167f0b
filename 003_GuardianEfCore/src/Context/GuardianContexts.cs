using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Guardian.EfCore.Context;

/// <summary>
/// Registers the six PostgreSQL contexts of the server. Each keeps its migration history in its own
/// schema, first in its connection's search path, so resetting the history by its plain name
/// leaves the other contexts' alone.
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
            services.AddDbContext<TContext>((sp, options) => options.UseNpgsql(
                new NpgsqlConnectionStringBuilder(connectionString(sp)) { SearchPath = $"\"{schema}\", public" }.ConnectionString,
                npgsql => npgsql.MigrationsHistoryTable("__EFMigrationsHistory", schema)));
    }
}
