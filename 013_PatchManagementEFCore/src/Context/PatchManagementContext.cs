/*
 * Defines the EF Core model for the patch management database: four entity sets, column defaults
 * for the settings intervals and API domain, and indexes on client history. The registered pool
 * and the design-time factory both use the options constructor. The parameterless constructor
 * leaves the context without configured options.
 */
using Microsoft.EntityFrameworkCore;
using Patch.Management.Core;
using Patch.Management.Core.Models.Clientdata;
using Patch.Management.EFCore.Models;

namespace Patch.Management.EFCore.Context;

public sealed class PatchManagementContext : DbContext
{
    public const string ClientHistoryIdentityIndex = "IX_ClientHistories_identity";

    private static string ApiBaseUrl => PmEndpoints.ApiBase;

    public DbSet<Packages>      Packages       { get; set; } = null!;
    public DbSet<ClientHistory> ClientHistories { get; set; } = null!;
    public DbSet<Settings>       Settings       { get; set; } = null!;
    public DbSet<ClientData>     ClientDatas    { get; set; } = null!;

    public PatchManagementContext() { }

    public PatchManagementContext(DbContextOptions<PatchManagementContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Settings>(eb =>
        {
            // These are database defaults, so EF Core leaves an int column out of the insert when
            // it holds 0: saving a Settings row with SyncFilesJobsInterval 0 stores 14400.
            eb.Property(p => p.SyncFilesJobsInterval)       .HasDefaultValue(14400);
            eb.Property(p => p.SyncApiPackageInterval)      .HasDefaultValue(3600);
            eb.Property(p => p.SyncJsonManifestPackageInterval).HasDefaultValue(180);
            eb.Property(p => p.SyncCredentialsInterval)     .HasDefaultValue(1200);
            eb.Property(p => p.PortITapiDomain)             .HasDefaultValue(ApiBaseUrl);
            eb.Property(p => p.SettingsGetInterval)         .HasDefaultValue(720);
            eb.Property(p => p.SettingsSyncInterval)        .HasDefaultValue(86400);
            eb.Property(p => p.SyncClientDataInterval)      .HasDefaultValue(604800);
        });

        modelBuilder.Entity<ClientHistory>(eb =>
        {
            // Lets queries for unsynced history rows filter on is_synced through an index.
            eb.HasIndex(h => h.is_synced);
            // One row per result: Save's ON CONFLICT DO NOTHING drops a copy that was sent twice.
            eb.HasIndex(h => new { h.hostname, h.packageid, h.timestamp })
                .IsUnique()
                .HasDatabaseName(ClientHistoryIdentityIndex);
        });
    }

    public override ValueTask DisposeAsync()
    {
        return base.DisposeAsync();
    }
}
