/*
 * Client-side EF Core context for the settings and actions records. ClientSettings gets database
 * defaults for its interval and update fields, and both entity types drop their ClientId and
 * Client members so no client relation is mapped. Three list properties of ClientSettings are
 * stored through converters: string lists for the two filter properties and an int list for
 * LogEventIds. As in the client log context, no provider is configured here, so options must be
 * passed in.
 */
using Microsoft.EntityFrameworkCore;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Conversions;

namespace Guardian.EfCore.Context;

public sealed class ClientSettingsContext : DbContext
{
    public DbSet<ClientSettings> ClientSettings { get; set; }
    public DbSet<ClientActions> ClientActions { get; set; }

    public ClientSettingsContext() : base() { }
    public ClientSettingsContext(DbContextOptions<ClientSettingsContext> options) : base(options) { }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        return;
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {

        modelBuilder.Entity<ClientSettings>(eb =>
        {
            // Setting default values must be first because otherwise, for each new entity that already exists in database (and it got some new fields with default values), the default values are not set up
            eb.Property(p => p.SaveEsetLogsIntervalSeconds).HasDefaultValue(60);
            // HasDefaultValue makes EF Core leave the column out of an INSERT when the property
            // holds its CLR default, so a new row saved with this interval set to 0 is stored as
            // 60 rather than 0.
            eb.Property(p => p.SendEsetLogsToServerIntervalSeconds).HasDefaultValue(60);
            eb.Property(p => p.SyncClientSettingsIntervalSeconds).HasDefaultValue(60);
            eb.Property(p => p.SendClientInfoToServerIntervalSeconds).HasDefaultValue(60);
            eb.Property(p => p.SyncClientEsetUpdatesIntervalSeconds).HasDefaultValue(300);
            eb.Property(p => p.SyncClientEsetLicensesIntervalSeconds).HasDefaultValue(300);
            eb.Property(p => p.SyncClientLogcollectorRequestSeconds).HasDefaultValue(300);
            eb.Property(p => p.UpdateSetting).HasDefaultValue(UpdateSettings.Weekly);
            eb.Property(p => p.SyncClientApplicationLogs).HasDefaultValue(120);
            eb.Property(p => p.SyncClientEsetXml).HasDefaultValue(300);
            eb.Property(p => p.SyncClientEsetPolicies).HasDefaultValue(300);
            // At 604800 this default is seven times the 86400 seconds in a day, far longer than
            // the 60 to 300 used for the other intervals.
            eb.Property(p => p.SyncClientLogcollectorDataSeconds).HasDefaultValue(604800);
            eb.Property(p => p.ClientLogcollectorDataAge).HasDefaultValue(30);

            eb.Ignore("ClientId");

            eb.Ignore("Client");
        });


        modelBuilder.Entity<ClientActions>(eb =>
        {
            eb.Ignore("ClientId");

            eb.Ignore("Client");
        });

        // Lists converters
        modelBuilder.Entity<ClientSettings>()
        .Property(p => p.LogFilterRules)
        .HasConversion(CollectionConverters.StringList, CollectionConverters.StringListComparer);

        modelBuilder.Entity<ClientSettings>()
        .Property(p => p.EsetLogsFilter)
        .HasConversion(CollectionConverters.StringList, CollectionConverters.StringListComparer);

        // LogEventIds uses the int-list converter and comparer rather than the string ones used
        // for the two filter lists.
        modelBuilder.Entity<ClientSettings>()
        .Property(p => p.LogEventIds)
        .HasConversion(CollectionConverters.IntList, CollectionConverters.IntListComparer);

    }
}
