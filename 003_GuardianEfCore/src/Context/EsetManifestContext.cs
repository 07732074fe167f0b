/*
 * EF Core context for ESET update manifest records, placed in the esetManifest schema. When no
 * options are supplied, OnConfiguring falls back to a local Npgsql connection.
 */
using static Guardian.EfCore.Models.Eset.EsetUpdateManifest;
using Microsoft.EntityFrameworkCore;

namespace Guardian.EfCore.Context;

public class EsetManifestContext : DbContext
{
    public DbSet<EsetUpdate> EsetUpdates { get; set; }

    public EsetManifestContext() : base() { }
    public EsetManifestContext(DbContextOptions<EsetManifestContext> options) : base(options) { }

    // update the connection string to your respective postgres connection string
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Options that already configure a provider take precedence, so the local fallback applies
        // only otherwise.
        if (!optionsBuilder.IsConfigured) {
            optionsBuilder.UseNpgsql("Host=localhost;Port=5433;Database=guardian;Username=guardian;Password=YOUR_PASSWORD");
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasDefaultSchema("esetManifest");
    }
}
