using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Patch.Management.Server.Database;

/// <summary>The migration history table of a context (its own name per context), created when missing.</summary>
public static class MigrationHistoryTable
{
    public static Task EnsureAsync(DbContext context, CancellationToken ct) =>
        context.GetService<IHistoryRepository>().CreateIfNotExistsAsync(ct);
}
