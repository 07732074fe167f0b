/*
 * Server-side EF Core context in the serverLog schema holding the log sets, acknowledgements with
 * their log entries, and clients. Unlike the client-side log context it keeps Client mapped and
 * makes ClientHostname unique. It indexes LogSaveDate on five log types and the acknowledgement
 * timestamps for time-based queries, and cascades acknowledgement deletes to their logs. Without
 * supplied options it falls back to a local Npgsql connection.
 */
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Conversions;
using Microsoft.EntityFrameworkCore;

namespace Guardian.EfCore.Context;

public sealed class ServerLogContext : DbContext
{
    public DbSet<DevCtrlLog>? DevCtrlLogs { get; set; }
    public DbSet<AuditLog>? AuditLogs { get; set; }
    public DbSet<VirusLog>? VirusLogs { get; set; }
    public DbSet<WarnLog>? WarnLogs { get; set; }
    public DbSet<HipsLog>? HipsLogs { get; set; }
    public DbSet<EpfwLog>? EpfwLogs { get; set; }
    public DbSet<UrlLog>? UrlLogs { get; set; }
    public DbSet<EventLogInfo>? EventLogs { get; set; }

    // Acknowledgement
    public DbSet<Acknowledgement> Acknowledgements { get; set; }
    public DbSet<AcknowledgementLog> AcknowledgementLogs { get; set; }

    // Server Models
    public DbSet<Client> Clients { get; set; }

    public ServerLogContext() : base() { }
    public ServerLogContext(DbContextOptions<ServerLogContext> options) : base(options) { }

    // update the connection string to your respective postgres connection string
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (!optionsBuilder.IsConfigured) {
            optionsBuilder.UseNpgsql("Host=localhost;Port=5433;Database=guardian;Username=guardian;Password=YOUR_PASSWORD");
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The unique hostname index below makes a second Client with an existing hostname fail at
        // SaveChanges with a database error instead of creating a duplicate.
        modelBuilder.HasDefaultSchema("serverLog");



        // UNIQUE index for client hostname
        modelBuilder.Entity<Client>().HasIndex(c => c.ClientHostname).IsUnique();

        // Database indexing for faster queries by log save date
        // https://www.npgsql.org/efcore/mapping/index-constraint-comment.html?tabs=data-annotations
        modelBuilder.Entity<VirusLog>().HasIndex(x => x.LogSaveDate);
        // Only these five types get the index; AuditLog, WarnLog and EventLogInfo are not indexed
        // by save date.
        modelBuilder.Entity<UrlLog>().HasIndex(x => x.LogSaveDate);
        modelBuilder.Entity<DevCtrlLog>().HasIndex(x => x.LogSaveDate);
        modelBuilder.Entity<HipsLog>().HasIndex(x => x.LogSaveDate);
        modelBuilder.Entity<EpfwLog>().HasIndex(x => x.LogSaveDate);


        // Acknowledgements related indices
        modelBuilder
            .Entity<Acknowledgement>()
            .HasIndex(x => x.CreatedAtUtc);

        // Cascade delete means removing an Acknowledgement also removes every AcknowledgementLog
        // whose AckId points at it, both among tracked entities and through the database
        // constraint.
        modelBuilder.Entity<Acknowledgement>()
            .HasMany(x => x.Logs)
            .WithOne(x => x.Acknowledgement)
            .HasForeignKey(x => x.AckId)
            .OnDelete(DeleteBehavior.Cascade);

        // Log entries are indexed by Time, alongside the CreatedAtUtc index on the acknowledgement
        // itself.
        modelBuilder.Entity<AcknowledgementLog>()
            .HasIndex(x => x.Time);

        // Lists converter
        modelBuilder.Entity<EventLogInfo>()
        .Property(o => o.EventProperties)
        .HasConversion(CollectionConverters.StringList, CollectionConverters.StringListComparer);
    }
}
