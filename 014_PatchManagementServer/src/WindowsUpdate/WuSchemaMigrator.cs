using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Patch.Management.EFCore.WindowsUpdate;
using Patch.Management.Server.Database;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>The production migrator, wired to the host's service provider.</summary>
public sealed class WuSchemaMigrator : IWuSchemaMigrator
{
    private readonly IServiceProvider _services;

    public WuSchemaMigrator(IServiceProvider services)
    {
        _services = services;
    }

    public async Task MigrateAsync(CancellationToken ct)
    {
        // WuDbContext is resolved from a fresh scope so this context is disposed when migration
        // ends, not held by the singleton host provider.
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        await MigrateAsync(context, ct);
    }

    internal static async Task MigrateAsync(WuDbContext context, CancellationToken ct)
    {
        // Bound the migrator's own I/O, then restore the previous timeout.
        var previous = context.Database.GetCommandTimeout();
        // Migrations can run longer than normal queries, so they get the startup migration
        // timeout.
        context.Database.SetCommandTimeout(DbBootstrapHostedService.MigrationCommandTimeout);
        try
        {
            // Ensure the history table first, then advance the schema.
            await MigrationHistoryTable.EnsureAsync(context, ct);
            // Runs only after the ledger table exists, so migration history can be recorded.
            await context.Database.MigrateAsync(ct);
        }
        finally
        {
            // Runs even on failure or cancellation, so the context keeps its prior timeout.
            context.Database.SetCommandTimeout(previous);
        }
    }
}
