/*
 * Maps client, device and client-facts rows into the clientInfo schema of a PostgreSQL database
 * through Entity Framework Core; options passed to the constructor are used as given, and only
 * when none were configured does OnConfiguring point it at a local server.
 */
using Microsoft.EntityFrameworkCore;
using Guardian.EfCore.Models.ClientInfo;

namespace Guardian.EfCore.Context;

/// <summary>
/// Context for the clientInfo schema: client_info x device_info x client facts.
/// </summary>
public sealed class ClientInfoContext : DbContext
{
    public DbSet<ClientInfo> ClientInfos { get; set; } = null!;
    public DbSet<DeviceInfo> DeviceInfos { get; set; } = null!;
    public DbSet<ClientFacts> ClientFacts { get; set; } = null!;

    /// <summary>
    /// Without options, configuration is left to the OnConfiguring fallback.
    /// </summary>
    public ClientInfoContext() { }

    public ClientInfoContext(DbContextOptions<ClientInfoContext> options)
        : base(options) { }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (!optionsBuilder.IsConfigured)
        {
            optionsBuilder.UseNpgsql("Host=localhost;Port=5433;Database=guardian;Username=guardian;Password=YOUR_PASSWORD");
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Entities with no explicit schema of their own map into clientInfo.
        modelBuilder.HasDefaultSchema("clientInfo");

        // ClientFacts → ClientInfo 1:1, deleted together with the client.
        modelBuilder.Entity<ClientFacts>()
            .HasOne<ClientInfo>()
            .WithOne()
            .HasForeignKey<ClientFacts>(f => f.ClientInfoId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
