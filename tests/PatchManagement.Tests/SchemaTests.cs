using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace PatchManagement.Tests;

public sealed class SchemaTests
{
    [Fact]
    public void EachContextMigratesAnEmptyDatabaseToItsModel()
    {
        using var migrated = new PmDatabase();
        using var created = new PmDatabase(migrate: false);
        using (var scope = created.Services.CreateScope())
            foreach (var context in PmDatabase.Contexts(scope.ServiceProvider))
                context.GetService<IRelationalDatabaseCreator>().CreateTables();

        Assert.Equal(Schema(created), Schema(migrated));
        using var migratedScope = migrated.Services.CreateScope();
        // Each stream finds all of its own migrations, and only those, in its own history table.
        foreach (var context in PmDatabase.Contexts(migratedScope.ServiceProvider))
            Assert.Equal(context.Database.GetMigrations(), context.Database.GetAppliedMigrations());
    }

    /// <summary>
    /// Every column with its type and nullability, and every index, outside the history tables.
    /// Defaults are left out: a column added by a later migration carries one that a new table lacks.
    /// </summary>
    private static List<string> Schema(PmDatabase db) => db.Query<string>("""
        SELECT table_name || '.' || column_name || ' ' || data_type || coalesce('(' || character_maximum_length || ')', '')
               || ' ' || is_nullable || ' ' || is_identity
        FROM information_schema.columns WHERE table_schema = 'public' AND table_name NOT LIKE '__EFMigrationsHistory%'
        UNION ALL
        SELECT indexdef FROM pg_indexes WHERE schemaname = 'public' AND tablename NOT LIKE '__EFMigrationsHistory%'
        ORDER BY 1
        """);
}
