/*
 * EF Core context for awareness and news content, mapped into the general schema, with the same
 * local Npgsql fallback when no options are supplied.
 */
using Guardian.EfCore.Models.General.Awareness;
using Guardian.EfCore.Models.General.News;
using Microsoft.EntityFrameworkCore;

namespace Guardian.EfCore.Context;

public sealed class GeneralContext : DbContext
{
    public DbSet<Awareness> AwarenessData { get; set; }
    public DbSet<News> NewsData { get; set; }

    public GeneralContext() : base() { }
    public GeneralContext(DbContextOptions<GeneralContext> options) : base(options) { }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (!optionsBuilder.IsConfigured) {
            optionsBuilder.UseNpgsql("Host=localhost;Port=5433;Database=guardian;Username=guardian;Password=YOUR_PASSWORD");
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // HasDefaultSchema puts every table of this context under general, keeping them apart from
        // the esetManifest and serverLog tables in the same fallback database.
        modelBuilder.HasDefaultSchema("general");
    }
}
