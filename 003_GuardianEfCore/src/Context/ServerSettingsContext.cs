/*
 * EF Core context for settings data in PostgreSQL, covering client and server settings, their
 * actions, and per-host clients, all under the serverSettings schema. A host normally supplies
 * options through the options constructor. When it doesn't, OnConfiguring points at a local
 * database. OnModelCreating sets database defaults on ServerSettings and stores the list
 * properties of both settings entities as text columns.
 */
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Conversions;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL;

namespace Guardian.EfCore.Context;

public sealed class ServerSettingsContext : DbContext
{
  public DbSet<ClientSettings> ClientSettings { get; set; }
  public DbSet<ClientActions> ClientActions { get; set; }
  public DbSet<ServerSettings> ServerSettings { get; set; }
  public DbSet<ServerActions> ServerActions { get; set; }
  public DbSet<SettingsClient> Clients { get; set; }

  /// <summary>
  /// Used without injected options, so no provider is set and OnConfiguring supplies the local
  /// connection.
  /// </summary>
  public ServerSettingsContext() { }
  public ServerSettingsContext(DbContextOptions<ServerSettingsContext> options) : base(options) { }

  // Falls back to a local dev DB when the options haven't been configured by the host.
  protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
  {
    if (!optionsBuilder.IsConfigured)
      optionsBuilder.UseNpgsql("Host=localhost;Port=5433;Database=guardian;Username=guardian;Password=YOUR_PASSWORD");
  }

  protected override void OnModelCreating(ModelBuilder modelBuilder)
  {
    // Every table of this context lands in the serverSettings schema unless an entity names its
    // own.
    modelBuilder.HasDefaultSchema("serverSettings");
    modelBuilder.Entity<ServerSettings>(eb =>
    {
      // Intervals are in seconds: 600 is ten minutes, 1800 half an hour, 86400 one day and 604800
      // seven days. A 0 on insert counts as unset and gets these defaults.
      eb.Property(p => p.SendLogDataToApiIntervalSeconds).HasDefaultValue(600);
      eb.Property(p => p.SendLogCollectorToApiIntervalSeconds).HasDefaultValue(604800);
      eb.Property(p => p.NetworkScanIntervalSeconds).HasDefaultValue(1800);
      eb.Property(p => p.SendClientInfoToApiIntervalSeconds).HasDefaultValue(86400);
      eb.Property(p => p.DownloadEsetUpdatesSeconds).HasDefaultValue(86400);
      eb.Property(p => p.DownloadLicenseIntervalSeconds).HasDefaultValue(86400);
      // The enum has no zero member, so 0 marks the value as unset and the database writes Weekly
      // instead.
      eb.Property(p => p.UpdateSetting).HasDefaultValue(UpdateSettings.Weekly).HasSentinel((UpdateSettings)0);
      eb.Property(p => p.SettingsSyncIntervalSeconds).HasDefaultValue(86400);
      eb.Property(p => p.EsetXmlSettingsSyncIntervalSeconds).HasDefaultValue(86400);
      eb.Property(p => p.CheckWeeklyUpdatesByDatabase).HasDefaultValue(14400);
      eb.Property(p => p.CheckWeeklyUpdatesByApi).HasDefaultValue(86400);
      eb.Property(p => p.SettingsGetIntervalSeconds).HasDefaultValue(720);
      eb.Property(p => p.DownloadEsetPoliciesSeconds).HasDefaultValue(900);
      eb.Property(p => p.SendEsetConfigurationSeconds).HasDefaultValue(1800);
      eb.Property(p => p.HasNewMessages).HasDefaultValue(false);
      // Only a null DailyMirrorVersion on insert receives v10.
      eb.Property(p => p.DailyMirrorVersion).HasDefaultValue("v10");
    });

    // Each list maps to one text column. The comparer lets change tracking notice edits made
    // inside the list, not just a replaced list.
    modelBuilder.Entity<ServerSettings>().Property(p => p.LogFilterRules)
      .HasConversion<string>(CollectionConverters.StringList, CollectionConverters.StringListComparer);
    modelBuilder.Entity<ClientSettings>().Property(p => p.LogFilterRules)
      .HasConversion<string>(CollectionConverters.StringList, CollectionConverters.StringListComparer);
    modelBuilder.Entity<ServerSettings>().Property(p => p.EsetLogsFilter)
      .HasConversion<string>(CollectionConverters.StringList, CollectionConverters.StringListComparer);
    modelBuilder.Entity<ClientSettings>().Property(p => p.EsetLogsFilter)
      .HasConversion<string>(CollectionConverters.StringList, CollectionConverters.StringListComparer);
    modelBuilder.Entity<ServerSettings>().Property(p => p.LogEventIds)
      .HasConversion<string>(CollectionConverters.IntList, CollectionConverters.IntListComparer);
    modelBuilder.Entity<ClientSettings>().Property(p => p.LogEventIds)
      .HasConversion<string>(CollectionConverters.IntList, CollectionConverters.IntListComparer);
  }
}
