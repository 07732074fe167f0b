/*
 * Maps the backup metadata tables onto PostgreSQL through Entity Framework Core. Each DbSet
 * exposes one record type, and OnModelCreating fixes every table name, key, column type, required
 * flag and index, so migrations produce the same schema. Rows refer to one another through shared
 * identifiers: device_id ties devices to their roots, files, uploads, holds, reports and restores;
 * file_id ties files to revisions; chunk_key ties revision and upload chunk rows to chunks.
 * BackupStore and BackupCloudState use a smallint key that is never generated, so the code that
 * writes them must choose the row id itself.
 */
using Microsoft.EntityFrameworkCore;

namespace Patch.Management.EFCore.Backup;

/// <summary>
/// The backup schema — server-side metadata of the accounted store. <see cref="MigrationsHistoryTable"/>
/// keeps this context's migration history apart from other contexts in the same database.
/// </summary>
public sealed class BackupDbContext(DbContextOptions<BackupDbContext> options) : DbContext(options)
{
    public const string MigrationsHistoryTable = "__EFMigrationsHistory_Backup";

    /// <summary>
    /// Each set maps to the table named by its ToTable call below, not to the property name. For
    /// example, Usage reads BackupDeviceUsage and CloudState reads BackupCloudState, so renaming a
    /// property here does not rename a table.
    /// </summary>
    public DbSet<BackupStoreRecord> Stores { get; set; }
    public DbSet<BackupDeviceRecord> Devices { get; set; }
    public DbSet<BackupRootRecord> Roots { get; set; }
    public DbSet<BackupFileRecord> Files { get; set; }
    public DbSet<BackupRevisionRecord> Revisions { get; set; }
    public DbSet<BackupRevisionChunkRecord> RevisionChunks { get; set; }
    public DbSet<BackupChunkRecord> Chunks { get; set; }
    public DbSet<BackupUploadRecord> Uploads { get; set; }
    public DbSet<BackupUploadChunkRecord> UploadChunks { get; set; }
    public DbSet<BackupChangeBatchRecord> ChangeBatches { get; set; }
    public DbSet<BackupHoldRecord> Holds { get; set; }
    public DbSet<BackupHoldItemRecord> HoldItems { get; set; }
    public DbSet<BackupReportRecord> Reports { get; set; }
    public DbSet<BackupDeviceUsageRecord> Usage { get; set; }
    public DbSet<BackupCloudStateRecord> CloudState { get; set; }
    public DbSet<BackupRosterEntryRecord> RosterEntries { get; set; }
    public DbSet<BackupDeviceRetentionRecord> DeviceRetention { get; set; }
    public DbSet<BackupOperatorRestoreRecord> OperatorRestores { get; set; }
    public DbSet<BackupOperatorRestoreItemRecord> OperatorRestoreItems { get; set; }

    /// <summary>
    /// Every entity gets an explicit table name and explicit column types. Changing any
    /// HasColumnType, length, required flag or index here changes the database schema and needs a
    /// new migration recorded under this context's history table.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<BackupStoreRecord>(eb =>
        {
            eb.ToTable("BackupStore");
            eb.HasKey(s => s.id);
            // The smallint key is never generated, so inserts must set id explicitly. An unset
            // short is sent as 0, so a second insert that leaves id unset collides on the primary
            // key.
            eb.Property(s => s.id).HasColumnType("smallint").ValueGeneratedNever();
            eb.Property(s => s.store_id).HasColumnType("uuid").IsRequired();
            eb.Property(s => s.created_at).HasColumnType("timestamp with time zone").IsRequired();
            // char(16) is fixed width: PostgreSQL blank-pads a shorter value to 16 characters and
            // ignores trailing blanks when comparing char values.
            eb.Property(s => s.key_id).HasColumnType("char(16)");
            // Both retention JSON columns are capped at 512 characters. PostgreSQL raises an error
            // on a longer string rather than truncating it, so an oversized value makes
            // SaveChanges fail.
            eb.Property(s => s.retention_json).HasColumnType("varchar(512)");
            eb.Property(s => s.retention_pending_json).HasColumnType("varchar(512)");
            eb.Property(s => s.retention_pending_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.retention_last_run_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.retention_last_result).HasColumnType("varchar(1024)");
            eb.Property(s => s.gc_last_run_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.sweep_last_run_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.updated_at).HasColumnType("timestamp with time zone");
        });

        modelBuilder.Entity<BackupDeviceRecord>(eb =>
        {
            eb.ToTable("BackupDevice");
            // device_id is supplied by the caller rather than generated. BackupDeviceUsage,
            // BackupRosterEntry and BackupDeviceRetention also key on a caller-supplied device_id,
            // so each can hold at most one row per device.
            eb.HasKey(d => d.device_id);
            eb.Property(d => d.device_id).HasColumnType("uuid").ValueGeneratedNever();
            eb.Property(d => d.status).HasColumnType("varchar(16)").IsRequired();
            eb.Property(d => d.kx_pub).HasColumnType("bytea").IsRequired();
            eb.Property(d => d.key_thumbprint).HasColumnType("char(64)").IsRequired();
            eb.Property(d => d.machine_fingerprint).HasColumnType("char(64)").IsRequired();
            eb.Property(d => d.machine_uid).HasColumnType("uuid").IsRequired();
            eb.Property(d => d.hostname).HasColumnType("varchar(63)").IsRequired();
            eb.Property(d => d.agent_version).HasColumnType("varchar(64)").IsRequired();
            eb.Property(d => d.enrolled_at).HasColumnType("timestamp with time zone").IsRequired();
            eb.Property(d => d.approved_at).HasColumnType("timestamp with time zone");
            eb.Property(d => d.revoked_at).HasColumnType("timestamp with time zone");
            eb.Property(d => d.last_seen_at).HasColumnType("timestamp with time zone");
            // The unique index means no two device rows can share a key_thumbprint; a second
            // insert with the same value fails on save. machine_fingerprint and status are indexed
            // without uniqueness, so several device rows may share a fingerprint or a status.
            eb.HasIndex(d => d.key_thumbprint).IsUnique();
            eb.HasIndex(d => d.machine_fingerprint);
            eb.HasIndex(d => d.status);
        });

        modelBuilder.Entity<BackupRootRecord>(eb =>
        {
            eb.ToTable("BackupRoot");
            // The key is the pair (device_id, root_id), so the same root_id may exist under
            // different devices, and a lookup by key needs both values.
            eb.HasKey(r => new { r.device_id, r.root_id });
            eb.Property(r => r.device_id).HasColumnType("uuid");
            eb.Property(r => r.root_id).HasColumnType("uuid");
            eb.Property(r => r.kind).HasColumnType("varchar(16)").IsRequired();
            eb.Property(r => r.generation).HasColumnType("bigint");
            eb.Property(r => r.display_name_enc).HasColumnType("bytea");
            eb.Property(r => r.owner_name_enc).HasColumnType("bytea");
            eb.Property(r => r.created_at).HasColumnType("timestamp with time zone");
            eb.Property(r => r.updated_at).HasColumnType("timestamp with time zone");
        });

        modelBuilder.Entity<BackupFileRecord>(eb =>
        {
            eb.ToTable("BackupFile");
            eb.HasKey(f => f.file_id);
            // file_id is a PostgreSQL identity column generated by default: the database assigns
            // it on insert unless a value is given. Revisions, hold items and operator restore
            // items all store this bigint.
            eb.Property(f => f.file_id).HasColumnType("bigint").UseIdentityByDefaultColumn();
            eb.Property(f => f.file_uid).HasColumnType("uuid");
            eb.Property(f => f.device_id).HasColumnType("uuid");
            eb.Property(f => f.root_id).HasColumnType("uuid");
            eb.Property(f => f.path_key).HasColumnType("char(64)").IsRequired();
            eb.Property(f => f.path_enc).HasColumnType("bytea").IsRequired();
            eb.Property(f => f.current_revision_id).HasColumnType("bigint");
            eb.Property(f => f.deleted_at).HasColumnType("timestamp with time zone");
            eb.Property(f => f.cloud_deleted_at).HasColumnType("timestamp with time zone");
            eb.Property(f => f.created_at).HasColumnType("timestamp with time zone");
            eb.Property(f => f.updated_at).HasColumnType("timestamp with time zone");
            // file_uid is unique across all devices, while (device_id, path_key) is unique per
            // device. That index has no filter, so a file row whose deleted_at is set still
            // occupies its path_key and blocks a second row for that path on the same device.
            eb.HasIndex(f => f.file_uid).IsUnique();
            eb.HasIndex(f => new { f.device_id, f.path_key }).IsUnique();
            // This index leads with device and root, then file_id, so one root's files can be read
            // in file_id order.
            eb.HasIndex(f => new { f.device_id, f.root_id, f.file_id });
            // The partial index contains only rows with deleted_at set, so it stays small.
            // PostgreSQL can use it only for queries whose condition implies deleted_at IS NOT
            // NULL.
            eb.HasIndex(f => new { f.device_id, f.deleted_at })
              .HasFilter("deleted_at IS NOT NULL");
        });

        modelBuilder.Entity<BackupRevisionRecord>(eb =>
        {
            eb.ToTable("BackupRevision");
            eb.HasKey(r => r.revision_id);
            // revision_id is assigned by the database the same way as file_id, and operator
            // restore items key on it.
            eb.Property(r => r.revision_id).HasColumnType("bigint").UseIdentityByDefaultColumn();
            eb.Property(r => r.revision_uid).HasColumnType("uuid");
            eb.Property(r => r.file_id).HasColumnType("bigint");
            eb.Property(r => r.device_id).HasColumnType("uuid");
            eb.Property(r => r.file_sha256).HasColumnType("char(64)").IsRequired();
            eb.Property(r => r.upload_id).HasColumnType("uuid");
            eb.Property(r => r.committed_at).HasColumnType("timestamp with time zone");
            // location is required and limited to 8 characters. cloud_state may be NULL, and the
            // filtered index below depends on that NULL.
            eb.Property(r => r.location).HasColumnType("varchar(8)").IsRequired();
            eb.Property(r => r.cloud_state).HasColumnType("varchar(12)");
            eb.Property(r => r.cloud_at).HasColumnType("timestamp with time zone");
            eb.Property(r => r.cloud_manifest).HasColumnType("bytea");
            eb.HasIndex(r => r.revision_uid).IsUnique();
            // Only revisions whose cloud_state is NULL are in this index, ordered by device and
            // then revision_id, so listing one device's unmarked revisions in id order stays
            // cheap. Setting cloud_state to any value drops the row from the index. The explicit
            // name keeps the index name fixed in migrations instead of using a generated one.
            eb.HasIndex(r => new { r.device_id, r.revision_id })
              .HasFilter("cloud_state IS NULL")
              .HasDatabaseName("IX_BackupRevision_cloud_pending");
            // (file_id, seq) is unique, so two revisions of one file can never share a seq value.
            // seq has no explicit column type, so it takes the provider's default mapping for its
            // CLR type.
            eb.HasIndex(r => new { r.file_id, r.seq }).IsUnique();
            eb.HasIndex(r => r.device_id);
        });

        modelBuilder.Entity<BackupRevisionChunkRecord>(eb =>
        {
            eb.ToTable("BackupRevisionChunk");
            // The key pairs revision_id with i, so a revision has at most one row per i value.
            // chunk_key gets its own index so that all rows naming one chunk can be found without
            // scanning every revision.
            eb.HasKey(c => new { c.revision_id, c.i });
            eb.Property(c => c.revision_id).HasColumnType("bigint");
            eb.Property(c => c.chunk_key).HasColumnType("char(64)").IsRequired();
            eb.Property(c => c.sha256).HasColumnType("char(64)").IsRequired();
            eb.HasIndex(c => c.chunk_key);
        });

        modelBuilder.Entity<BackupChunkRecord>(eb =>
        {
            eb.ToTable("BackupChunk");
            // A chunk is keyed by its 64-character chunk_key, so it has a single row however many
            // revision or upload chunk rows name it. The (device_id, state) index serves filtering
            // one device's chunks by state.
            eb.HasKey(c => c.chunk_key);
            eb.Property(c => c.chunk_key).HasColumnType("char(64)");
            eb.Property(c => c.device_id).HasColumnType("uuid");
            // stored_sha256 is required, while cloud_sha256 and orphaned_at may be NULL.
            eb.Property(c => c.stored_sha256).HasColumnType("char(64)").IsRequired();
            eb.Property(c => c.cloud_sha256).HasColumnType("char(64)");
            eb.Property(c => c.state).HasColumnType("varchar(8)").IsRequired();
            eb.Property(c => c.orphaned_at).HasColumnType("timestamp with time zone");
            eb.Property(c => c.created_at).HasColumnType("timestamp with time zone");
            eb.HasIndex(c => new { c.device_id, c.state });
        });

        modelBuilder.Entity<BackupUploadRecord>(eb =>
        {
            eb.ToTable("BackupUpload");
            eb.HasKey(u => u.upload_id);
            // upload_id is caller-supplied, so the writer can choose the upload id before the row
            // is saved.
            eb.Property(u => u.upload_id).HasColumnType("uuid").ValueGeneratedNever();
            eb.Property(u => u.device_id).HasColumnType("uuid");
            eb.Property(u => u.root_id).HasColumnType("uuid");
            eb.Property(u => u.path_key).HasColumnType("char(64)").IsRequired();
            eb.Property(u => u.path_enc).HasColumnType("bytea").IsRequired();
            eb.Property(u => u.file_sha256).HasColumnType("char(64)").IsRequired();
            eb.Property(u => u.state).HasColumnType("varchar(16)").IsRequired();
            eb.Property(u => u.created_at).HasColumnType("timestamp with time zone");
            eb.Property(u => u.last_activity_at).HasColumnType("timestamp with time zone");
            eb.Property(u => u.expires_at).HasColumnType("timestamp with time zone");
            eb.Property(u => u.revision_id).HasColumnType("bigint");
            eb.Property(u => u.file_id).HasColumnType("bigint");
            // A device can have only one open upload per path_key. The unique index is partial on
            // state = 'open', so once an upload's state changes to anything else it leaves the
            // index, and a new open upload for that path can be inserted. The literal must match
            // the stored state string exactly; a differently cased value would not be covered.
            eb.HasIndex(u => new { u.device_id, u.path_key })
              .IsUnique()
              .HasFilter("state = 'open'");
            // Leading with state and then expires_at supports selecting uploads in one state
            // within an expires_at range.
            eb.HasIndex(u => new { u.state, u.expires_at });
            eb.HasIndex(u => u.device_id);
        });

        modelBuilder.Entity<BackupUploadChunkRecord>(eb =>
        {
            eb.ToTable("BackupUploadChunk");
            // The key pairs upload_id with i, so an upload has at most one row per i value. As
            // with revision chunks, chunk_key is indexed separately.
            eb.HasKey(c => new { c.upload_id, c.i });
            eb.Property(c => c.upload_id).HasColumnType("uuid");
            eb.Property(c => c.sha256).HasColumnType("char(64)").IsRequired();
            eb.Property(c => c.chunk_key).HasColumnType("char(64)").IsRequired();
            eb.Property(c => c.received_at).HasColumnType("timestamp with time zone");
            eb.HasIndex(c => c.chunk_key);
        });

        modelBuilder.Entity<BackupChangeBatchRecord>(eb =>
        {
            eb.ToTable("BackupChangeBatch");
            // Batch ids are unique only within a device, so the key includes device_id. root_id
            // and hold_id are ordinary columns outside the key.
            eb.HasKey(b => new { b.device_id, b.batch_id });
            eb.Property(b => b.device_id).HasColumnType("uuid");
            eb.Property(b => b.batch_id).HasColumnType("uuid");
            eb.Property(b => b.root_id).HasColumnType("uuid");
            eb.Property(b => b.hold_id).HasColumnType("uuid");
            eb.Property(b => b.created_at).HasColumnType("timestamp with time zone");
            // The created_at index serves scans across all devices by time. The composite index
            // below serves one device and root ordered by time.
            eb.HasIndex(b => b.created_at);
            eb.HasIndex(b => new { b.device_id, b.root_id, b.created_at });
        });

        modelBuilder.Entity<BackupHoldRecord>(eb =>
        {
            eb.ToTable("BackupHold");
            // hold_id is never generated. The (device_id, state) index serves listing one device's
            // holds in a given state.
            eb.HasKey(h => h.hold_id);
            eb.Property(h => h.hold_id).HasColumnType("uuid").ValueGeneratedNever();
            eb.Property(h => h.device_id).HasColumnType("uuid");
            eb.Property(h => h.root_id).HasColumnType("uuid");
            eb.Property(h => h.kind).HasColumnType("varchar(16)").IsRequired();
            eb.Property(h => h.state).HasColumnType("varchar(16)").IsRequired();
            eb.Property(h => h.created_at).HasColumnType("timestamp with time zone");
            eb.Property(h => h.decided_at).HasColumnType("timestamp with time zone");
            eb.HasIndex(h => new { h.device_id, h.state });
        });

        modelBuilder.Entity<BackupHoldItemRecord>(eb =>
        {
            eb.ToTable("BackupHoldItem");
            // A file can appear at most once in a given hold; a second insert of the same pair
            // fails.
            eb.HasKey(h => new { h.hold_id, h.file_id });
            eb.Property(h => h.hold_id).HasColumnType("uuid");
            eb.Property(h => h.file_id).HasColumnType("bigint");
            eb.Property(h => h.held_at).HasColumnType("timestamp with time zone");
        });

        modelBuilder.Entity<BackupReportRecord>(eb =>
        {
            eb.ToTable("BackupReport");
            // Reports are keyed per device by run_id, so re-sending the same run for a device
            // collides with the existing row instead of adding a new one.
            eb.HasKey(r => new { r.device_id, r.run_id });
            eb.Property(r => r.device_id).HasColumnType("uuid");
            eb.Property(r => r.run_id).HasColumnType("uuid");
            eb.Property(r => r.outcome).HasColumnType("varchar(16)").IsRequired();
            eb.Property(r => r.received_at).HasColumnType("timestamp with time zone");
            // The received_at index supports range scans over reports by arrival time.
            eb.HasIndex(r => r.received_at);
        });

        modelBuilder.Entity<BackupDeviceUsageRecord>(eb =>
        {
            eb.ToTable("BackupDeviceUsage");
            // One usage row per device, keyed by the caller-supplied device_id.
            eb.HasKey(u => u.device_id);
            eb.Property(u => u.device_id).HasColumnType("uuid").ValueGeneratedNever();
            eb.Property(u => u.computed_at).HasColumnType("timestamp with time zone");
        });

        modelBuilder.Entity<BackupCloudStateRecord>(eb =>
        {
            eb.ToTable("BackupCloudState");
            // A single-key table like BackupStore: the smallint id is never generated and must be
            // set on insert.
            eb.HasKey(s => s.id);
            eb.Property(s => s.id).HasColumnType("smallint").ValueGeneratedNever();
            eb.Property(s => s.bound_store_id).HasColumnType("uuid");
            // bound_key_id, escrow_key_id and escrow_code_fp are char(16) and are blank-padded in
            // the same way as BackupStore.key_id.
            eb.Property(s => s.bound_key_id).HasColumnType("char(16)");
            eb.Property(s => s.bound_at).HasColumnType("timestamp with time zone");
            // policy_json allows up to 2048 characters; a longer value makes the save fail instead
            // of being cut short.
            eb.Property(s => s.policy_json).HasColumnType("varchar(2048)");
            eb.Property(s => s.policy_etag).HasColumnType("varchar(256)");
            eb.Property(s => s.policy_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.state).HasColumnType("varchar(24)");
            eb.Property(s => s.state_reason).HasColumnType("varchar(64)");
            eb.Property(s => s.state_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.last_replicated_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.budget_day).HasColumnType("varchar(10)");
            eb.Property(s => s.budget_month).HasColumnType("varchar(7)");
            eb.Property(s => s.escrow_key_id).HasColumnType("char(16)");
            eb.Property(s => s.escrow_code_fp).HasColumnType("char(16)");
            eb.Property(s => s.escrow_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.roster_sha256).HasColumnType("char(64)");
            eb.Property(s => s.roster_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.status_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.catalog_sync_at).HasColumnType("timestamp with time zone");
            // audit_sent_seq is a bigint, in line with the other bigint id columns here.
            eb.Property(s => s.audit_sent_seq).HasColumnType("bigint");
            eb.Property(s => s.audit_sent_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.recovery_id).HasColumnType("uuid");
            eb.Property(s => s.recovery_store_id).HasColumnType("uuid");
            eb.Property(s => s.recovery_expires_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.recovery_checked_at).HasColumnType("timestamp with time zone");
            // The rehydrate columns are all nullable and bounded; rehydrate_cursor and
            // rehydrate_error each allow at most 64 characters.
            eb.Property(s => s.rehydrate_recovery_id).HasColumnType("uuid");
            eb.Property(s => s.rehydrate_cursor).HasColumnType("varchar(64)");
            eb.Property(s => s.rehydrate_state).HasColumnType("varchar(16)");
            eb.Property(s => s.rehydrate_error).HasColumnType("varchar(64)");
            eb.Property(s => s.rehydrate_at).HasColumnType("timestamp with time zone");
            eb.Property(s => s.updated_at).HasColumnType("timestamp with time zone");
        });

        modelBuilder.Entity<BackupRosterEntryRecord>(eb =>
        {
            eb.ToTable("BackupRosterEntry");
            // One roster entry per device, keyed by device_id. machine_fingerprint has a
            // non-unique index, so several entries may share a fingerprint.
            eb.HasKey(r => r.device_id);
            eb.Property(r => r.device_id).HasColumnType("uuid").ValueGeneratedNever();
            eb.Property(r => r.machine_fingerprint).HasColumnType("char(64)").IsRequired();
            eb.Property(r => r.adopt_until).HasColumnType("timestamp with time zone");
            eb.Property(r => r.adopted_at).HasColumnType("timestamp with time zone");
            eb.HasIndex(r => r.machine_fingerprint);
        });

        modelBuilder.Entity<BackupDeviceRetentionRecord>(eb =>
        {
            eb.ToTable("BackupDeviceRetention");
            eb.HasKey(r => r.device_id);
            // One retention row per device. ran_at is the only column given an explicit type here.
            eb.Property(r => r.device_id).HasColumnType("uuid").ValueGeneratedNever();
            eb.Property(r => r.ran_at).HasColumnType("timestamp with time zone");
        });

        modelBuilder.Entity<BackupOperatorRestoreRecord>(eb =>
        {
            eb.ToTable("BackupOperatorRestore");
            // restore_id is caller-supplied. mode, reason, operator_sid, operator_name and state
            // are required, so an insert with any of them left null fails.
            eb.HasKey(r => r.restore_id);
            eb.Property(r => r.restore_id).HasColumnType("uuid").ValueGeneratedNever();
            eb.Property(r => r.device_id).HasColumnType("uuid");
            eb.Property(r => r.mode).HasColumnType("varchar(16)").IsRequired();
            eb.Property(r => r.reason).HasColumnType("varchar(500)").IsRequired();
            eb.Property(r => r.operator_sid).HasColumnType("varchar(184)").IsRequired();
            eb.Property(r => r.operator_name).HasColumnType("varchar(256)").IsRequired();
            eb.Property(r => r.state).HasColumnType("varchar(16)").IsRequired();
            eb.Property(r => r.created_at).HasColumnType("timestamp with time zone");
            eb.Property(r => r.delivered_at).HasColumnType("timestamp with time zone");
            eb.Property(r => r.updated_at).HasColumnType("timestamp with time zone");
            eb.Property(r => r.ended_at).HasColumnType("timestamp with time zone");
            eb.Property(r => r.expires_at).HasColumnType("timestamp with time zone");
            // (device_id, state) serves listing one device's restores in a given state. created_at
            // supports time-ordered scans across all devices.
            eb.HasIndex(r => new { r.device_id, r.state });
            eb.HasIndex(r => r.created_at);
        });

        modelBuilder.Entity<BackupOperatorRestoreItemRecord>(eb =>
        {
            eb.ToTable("BackupOperatorRestoreItem");
            // Each revision appears at most once per restore. file_id is stored alongside the key
            // but is not part of it, so one file can appear several times in a restore through
            // different revisions.
            eb.HasKey(i => new { i.restore_id, i.revision_id });
            eb.Property(i => i.restore_id).HasColumnType("uuid");
            eb.Property(i => i.revision_id).HasColumnType("bigint");
            eb.Property(i => i.file_id).HasColumnType("bigint");
            eb.Property(i => i.state).HasColumnType("varchar(16)").IsRequired();
            // error is nullable and limited to 32 characters, so a longer value makes the save
            // fail.
            eb.Property(i => i.error).HasColumnType("varchar(32)");
            eb.Property(i => i.updated_at).HasColumnType("timestamp with time zone");
        });
    }
}
