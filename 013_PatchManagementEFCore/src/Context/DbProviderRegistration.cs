/*
 * Registers the pooled PatchManagementContext on PostgreSQL, plus a singleton that describes the
 * connection with its password masked. The pool and the singleton each resolve the connection
 * string on their own from the same configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace Patch.Management.EFCore.Context
{
    public static class DbProviderRegistration
    {
        /// <summary>
        /// Provider is always "postgres" here, and Detail carries the masked connection string.
        /// </summary>
        public sealed record DbProviderResolution(string Provider, string Detail);

        public static IServiceCollection AddPatchManagementDbContext(
            this IServiceCollection services,
            IConfiguration configuration,
            string sqliteDbDirectory)
        {
            services.AddDbContextPool<PatchManagementContext>((sp, opt) =>
            {
                var cs = DbProviderConfig.ResolvePostgresConnectionString(configuration);
                opt.UseNpgsql(cs);
                opt.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));
            }, poolSize: 256);

            // Expose the resolution (password masked) for logging/diagnostics.
            services.AddSingleton(sp =>
            {
                var cs = DbProviderConfig.ResolvePostgresConnectionString(configuration);
                return new DbProviderResolution("postgres", SanitizeConnectionString(cs));
            });

            return services;
        }

        private static string SanitizeConnectionString(string conn)
        {
            // Masks any Password or Pwd value up to the next semicolon, ignoring case: "Host=h;pwd
            // = abc;Port=1" becomes "Host=h;pwd=***;Port=1".
            return System.Text.RegularExpressions.Regex.Replace(
                conn, @"(?i)(Password|Pwd)\s*=\s*[^;]+", "$1=***");
        }
    }
}
