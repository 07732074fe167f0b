/*
 * Client-side EF Core context that exposes the log entity sets and shapes their mapping for local
 * storage. While the model is built, each log type except LogData has its ClientId and Client
 * members excluded, so these logs carry no link to a client row here. EventLogInfo.EventProperties
 * is stored through a list converter. OnConfiguring does nothing, so a provider comes only from
 * options given to the options constructor.
 */
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Conversions;
using Microsoft.EntityFrameworkCore;

namespace Guardian.EfCore.Context;

public sealed class ClientLogContext : DbContext
{
    public DbSet<AuditLog> AuditLogs { get; set; }
    public DbSet<DevCtrlLog> DevCtrlLogs { get; set; }
    public DbSet<VirusLog> VirusLogs { get; set; }
    public DbSet<WarnLog> WarnLogs { get; set; }
    public DbSet<HipsLog> HipsLogs { get; set; }
    public DbSet<EpfwLog> EpfwLogs { get; set; }
    public DbSet<UrlLog> UrlLogs { get; set; }
    public DbSet<LogData> LogDatas { get; set; }
    public DbSet<EventLogInfo> EventLogs { get; set; }

    public ClientLogContext() : base() { }
    public ClientLogContext(DbContextOptions<ClientLogContext> options) : base(options) { }

    /// <summary>
    /// Returning without touching the builder means the parameterless constructor yields a context
    /// with no provider, and EF Core then fails on first database use.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        return;
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {

        #region Ignore client relation
        // Ignore by name removes these members from the model, so no column or foreign key is
        // created for them in the local schema.
        modelBuilder.Entity<AuditLog>(eb =>
        {
            eb.Ignore("ClientId");

            eb.Ignore("Client");
        });
        modelBuilder.Entity<DevCtrlLog>(eb =>
        {
            eb.Ignore("ClientId");

            eb.Ignore("Client");
        });
        modelBuilder.Entity<VirusLog>(eb =>
        {
            eb.Ignore("ClientId");

            eb.Ignore("Client");
        });
        modelBuilder.Entity<WarnLog>(eb =>
        {
            eb.Ignore("ClientId");

            eb.Ignore("Client");
        });
        modelBuilder.Entity<HipsLog>(eb =>
        {
            eb.Ignore("ClientId");

            eb.Ignore("Client");
        });
        modelBuilder.Entity<EpfwLog>(eb =>
        {
            eb.Ignore("ClientId");

            eb.Ignore("Client");
        });
        modelBuilder.Entity<UrlLog>(eb =>
        {
            eb.Ignore("ClientId");

            eb.Ignore("Client");
        });
        modelBuilder.Entity<EventLogInfo>(eb =>
        {
            eb.Ignore("ClientId");

            eb.Ignore("Client");
        });
        #endregion


        // The comparer lets change tracking notice edits made inside the list, not only the
        // assignment of a new list instance.
        modelBuilder.Entity<EventLogInfo>()
        .Property(o => o.EventProperties)
        .HasConversion(CollectionConverters.StringList, CollectionConverters.StringListComparer);


    }


    public override ValueTask DisposeAsync()
    {
        base.DisposeAsync();
        return ValueTask.CompletedTask;
    }
}
