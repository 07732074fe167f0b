/*
 * EF Core context that maps ClientInfo rows onto the ClientInfos table, leaving SuppressedDate
 * unmapped and storing MacAddresses through a string-list converter. It has only the options
 * constructor and no OnConfiguring, so callers must supply the provider.
 */
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Conversions;
using Microsoft.EntityFrameworkCore;

namespace Guardian.EfCore.Context;
public sealed class LegacyClientInfoContext : DbContext
{
    public DbSet<ClientInfo> ClientInfos { get; set; }

    public LegacyClientInfoContext(DbContextOptions<LegacyClientInfoContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ClientInfo>(entity =>
        {
            entity.ToTable("ClientInfos");

            entity.Ignore(c => c.SuppressedDate);

            entity
            .Property(c => c.MacAddresses)
            .HasConversion(CollectionConverters.StringList, CollectionConverters.StringListComparer);
        });
    }
}
