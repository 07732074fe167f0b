/*
 * Maps the seven Windows Update entity types onto their PostgreSQL tables. JSON payloads go in
 * jsonb columns, digests in fixed-width character(64) columns, and text fields get length caps.
 * Most tables use a natural key: hostname, content digest, day or event uid. Indexes follow the
 * queries that read the data: sync state, state with priority, and the event sequence.
 */
using Microsoft.EntityFrameworkCore;

namespace Patch.Management.EFCore.WindowsUpdate;

/// <summary>
/// Own EF Core context and migration stream for Windows Update Service data.
/// It shares the PostgreSQL database and connection string with the patch
/// context, but its migration history (<see cref="MigrationsHistoryTable"/>) is
/// independent so the two context streams never conflict.
/// </summary>
public sealed class WuDbContext : DbContext
{
    /// <summary>Separate migrations-history table for this context.</summary>
    public const string MigrationsHistoryTable = "__EFMigrationsHistory_Wu";

    /// <summary>
    /// Each set exposes one table configured in OnModelCreating; the null! initializers only
    /// silence nullability warnings, since DbContext assigns the sets when it is constructed.
    /// </summary>
    public DbSet<WuPolicy> Policies { get; set; } = null!;
    public DbSet<WuHostInventoryRecord> HostInventories { get; set; } = null!;
    public DbSet<WuContent> Contents { get; set; } = null!;
    public DbSet<WuTransferCounter> TransferCounters { get; set; } = null!;
    public DbSet<WuDownloadStat> DownloadStats { get; set; } = null!;
    public DbSet<WuHostAssignment> HostAssignments { get; set; } = null!;
    public DbSet<WuEventRecord> Events { get; set; } = null!;

    public WuDbContext(DbContextOptions<WuDbContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<WuPolicy>(eb =>
        {
            eb.ToTable("WuPolicy");
            // Because the id is never generated, inserts carry WuPolicy's default id of 1, so a
            // second policy row collides on the primary key.
            eb.HasKey(p => p.id);
            // Singleton identity is fixed; never database-generated.
            eb.Property(p => p.id).ValueGeneratedNever();
            // Both columns are jsonb, so PostgreSQL parses the text on write and rejects anything
            // that is not valid JSON.
            eb.Property(p => p.json).HasColumnType("jsonb");
            eb.Property(p => p.phases).HasColumnType("jsonb");
        });

        modelBuilder.Entity<WuHostInventoryRecord>(eb =>
        {
            eb.ToTable("WuHostInventory");
            // Keying on hostname allows exactly one inventory row per host.
            eb.HasKey(h => h.hostname);
            eb.Property(h => h.hostname).HasMaxLength(255);
            eb.Property(h => h.json).HasColumnType("jsonb").IsRequired();
            // 64-char digest, stored as a fixed width.
            eb.Property(h => h.hash).HasColumnType("character(64)").IsRequired();
            eb.Property(h => h.version).HasMaxLength(50);
            eb.HasIndex(h => h.synced);
        });

        modelBuilder.Entity<WuContent>(eb =>
        {
            eb.ToTable("WuContent");
            // Keying on the SHA-256 digest stores each distinct content once, whatever its file
            // name or URL.
            eb.HasKey(c => c.sha256);

            // 64-char digest, stored as a fixed width.
            eb.Property(c => c.sha256).HasColumnType("character(64)");
            eb.Property(c => c.file_name).HasMaxLength(260).IsRequired();
            eb.Property(c => c.url).HasMaxLength(2048).IsRequired();
            eb.Property(c => c.mirror_url).HasMaxLength(2048);
            eb.Property(c => c.source).HasMaxLength(16);
            eb.Property(c => c.mirror_state).HasMaxLength(16);
            eb.Property(c => c.line).HasMaxLength(64);
            eb.Property(c => c.role).HasMaxLength(32);
            eb.Property(c => c.state).HasMaxLength(24).IsRequired();
            eb.Property(c => c.validator).HasMaxLength(256);
            eb.Property(c => c.validator_kind).HasMaxLength(16);
            eb.Property(c => c.last_error).HasMaxLength(512);
            eb.Property(c => c.release_ids).HasColumnType("jsonb").IsRequired();

            // The composite index serves lookups that filter on state and then narrow or sort by
            // priority_class.
            eb.HasIndex(c => new { c.state, c.priority_class });
        });

        modelBuilder.Entity<WuTransferCounter>(eb =>
        {
            eb.ToTable("WuTransferCounter");
            eb.HasKey(t => t.id);
            // The database assigns the id unless an insert supplies one explicitly.
            eb.Property(t => t.id).UseIdentityByDefaultColumn();

            eb.Property(t => t.sha256).HasColumnType("character(64)").IsRequired();
            eb.Property(t => t.direction).HasMaxLength(16).IsRequired();
            eb.Property(t => t.bearer).HasMaxLength(32).IsRequired();
            eb.Property(t => t.reject_reason).HasMaxLength(128);

            // Two partial unique indexes: an open bucket (no `report_uid`) is
            // unique per day/content/direction/bearer, and reported rows are
            // unique by `report_uid`.
            eb.HasIndex(t => new { t.day, t.sha256, t.direction, t.bearer })
                .IsUnique()
                .HasFilter("report_uid IS NULL")
                .HasDatabaseName("IX_WuTransferCounter_open_bucket");

            // The two filters are complementary, so every row falls under exactly one of them. For
            // example, two rows with the same day, sha256, direction and bearer and no report_uid
            // conflict, but the same two rows with distinct report_uids can coexist.
            eb.HasIndex(t => t.report_uid)
                .IsUnique()
                .HasFilter("report_uid IS NOT NULL");

            eb.HasIndex(t => t.synced);
        });

        modelBuilder.Entity<WuDownloadStat>(eb =>
        {
            eb.ToTable("WuDownloadStat");
            // The day is the key, so there is at most one statistics row per day.
            eb.HasKey(d => d.day);
        });

        modelBuilder.Entity<WuHostAssignment>(eb =>
        {
            eb.ToTable("WuHostAssignment");
            eb.HasKey(a => a.hostname);
            eb.Property(a => a.hostname).HasMaxLength(255);
            eb.HasIndex(a => a.updated_at);
        });

        modelBuilder.Entity<WuEventRecord>(eb =>
        {
            eb.ToTable("WuEvent");
            eb.HasKey(e => e.event_uid);

            // Event uids come from the caller, so a resent event keeps its uid and hits the ON
            // CONFLICT (event_uid) clause in WuEventRepository.AddAsync instead of duplicating.
            eb.Property(e => e.event_uid)
                .ValueGeneratedNever();
            // Server-assigned global order.
            eb.Property(e => e.seq).UseIdentityByDefaultColumn();
            eb.Property(e => e.hostname).HasMaxLength(255).IsRequired();
            eb.Property(e => e.event_type).HasMaxLength(48).IsRequired();
            eb.Property(e => e.result).HasMaxLength(64).IsRequired();
            eb.Property(e => e.json).HasColumnType("jsonb").IsRequired();
            eb.Property(e => e.reject_reason).HasMaxLength(128);

            // The seq values are unique and increase with insert order, which gives the repository
            // a total order for pending reads and for attempt counting.
            eb.HasIndex(e => e.seq).IsUnique();
            // This index matches the pending filter (not synced, not dead-lettered) ordered by
            // seq.
            eb.HasIndex(e => new { e.synced, e.dead_letter, e.seq });
            // This index matches the per-host, per-release lookup in
            // WuEventRepository.CountAttemptsAsync.
            eb.HasIndex(e => new { e.hostname, e.release_id });
        });
    }
}
