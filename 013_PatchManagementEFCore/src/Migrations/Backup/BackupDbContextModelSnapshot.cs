/*
 * Describes to EF Core the PostgreSQL schema for the backup tables of BackupDbContext. It covers
 * each table's columns with their exact store types, nullability, primary keys and indexes. EF
 * Core compares this recorded model with the model built from the current code when a new
 * migration is added, and the differences become that migration's operations. Editing it by hand
 * changes what the next migration will contain, so schema changes should come through the
 * context's configuration and a new migration. Entities are named by full CLR type name strings,
 * and no relationships are declared, so columns such as file_id or revision_id are plain values
 * with no foreign key constraint in the model.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Patch.Management.EFCore.Backup;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Backup
{
    [DbContext(typeof(BackupDbContext))]
    partial class BackupDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Builds the whole model in one pass over a single ModelBuilder. It first applies
        /// model-wide annotations and the identity convention, then declares each entity by name.
        /// Within each entity the key columns come first and the other properties follow, then the
        /// key, indexes and table mapping. Columns take the property names as written, since no
        /// column renames appear, so the snake_case names are the real column names.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core product version and PostgreSQL's 63-character identifier limit,
            // which EF Core uses to shorten generated names such as index names that would
            // otherwise be too long.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Makes identity columns use GENERATED BY DEFAULT, so an insert may still supply an
            // explicit key value. Only properties that are also marked ValueGeneratedOnAdd,
            // file_id and revision_id below, actually get identity columns.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // One row per batch of changes for a device, keyed by device and batch; acked, applied
            // and generation are non-null numbers, so inserts must supply them or accept the CLR
            // default of zero.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupChangeBatchRecord", b =>
            {
                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                b.Property<Guid>("batch_id")
                    .HasColumnType("uuid");

                b.Property<int>("acked")
                    .HasColumnType("integer");

                b.Property<int>("applied")
                    .HasColumnType("integer");

                b.Property<DateTime>("created_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<long>("generation")
                    .HasColumnType("bigint");

                // Nullable, so a batch can exist with no hold linked; the other Guid columns are
                // non-nullable and default to the all-zero Guid if never set.
                b.Property<Guid?>("hold_id")
                    .HasColumnType("uuid");

                b.Property<Guid>("root_id")
                    .HasColumnType("uuid");

                // Composite key: the same batch_id may repeat across devices, but a second insert
                // of the same pair fails with a key violation.
                b.HasKey("device_id", "batch_id");

                b.HasIndex("created_at");

                // Covers lookups that filter by device and root and then order or range over
                // created_at; the single-column created_at index serves age-based scans across all
                // devices.
                b.HasIndex("device_id", "root_id", "created_at");

                b.ToTable("BackupChangeBatch", (string)null);
            });

            // Chunk table keyed by a fixed-width text key rather than a generated number, so the
            // writer decides the key and inserting the same key twice fails.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupChunkRecord", b =>
            {
                // char(64) pads shorter values with spaces to 64 characters; a 64-character hex
                // SHA-256 digest fills it exactly, which keeps equality and index lookups exact.
                b.Property<string>("chunk_key")
                    .HasColumnType("char(64)");

                // Unlike stored_sha256, this is not IsRequired and, with nullable annotations
                // disabled, maps to a nullable column.
                b.Property<string>("cloud_sha256")
                    .HasColumnType("char(64)");

                b.Property<DateTime>("created_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                // Null means the chunk is not marked orphaned; the column has no index of its own,
                // so finding orphans relies on the device_id and state index below or a scan.
                b.Property<DateTime?>("orphaned_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("size_plain")
                    .HasColumnType("integer");

                b.Property<int>("size_stored")
                    .HasColumnType("integer");

                // Required and at most 8 characters; PostgreSQL rejects a longer value with an
                // error instead of truncating it, and EF Core does not check the length before
                // sending.
                b.Property<string>("state")
                    .IsRequired()
                    .HasColumnType("varchar(8)");

                b.Property<string>("stored_sha256")
                    .IsRequired()
                    .HasColumnType("char(64)");

                b.HasKey("chunk_key");

                // Serves queries that pick a device's chunks in a given state; the leading
                // device_id column also serves device-only filters.
                b.HasIndex("device_id", "state");

                b.ToTable("BackupChunk", (string)null);
            });

            // Cloud state held in one row per smallint id; nearly every column is nullable, so a
            // fresh row can hold only its key and default to zero for the non-null bigint
            // counters.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupCloudStateRecord", b =>
            {
                // No ValueGeneratedOnAdd here, so the database does not generate this key and each
                // insert must set id itself.
                b.Property<short>("id")
                    .HasColumnType("smallint");

                b.Property<DateTime?>("audit_sent_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<long>("audit_sent_seq")
                    .HasColumnType("bigint");

                b.Property<DateTime?>("bound_at")
                    .HasColumnType("timestamp with time zone");

                // Fixed 16-character columns; as with char(64), a shorter value is space padded
                // when stored.
                b.Property<string>("bound_key_id")
                    .HasColumnType("char(16)");

                b.Property<Guid?>("bound_store_id")
                    .HasColumnType("uuid");

                b.Property<string>("budget_day")
                    .HasColumnType("varchar(10)");

                b.Property<long>("budget_day_bytes")
                    .HasColumnType("bigint");

                b.Property<string>("budget_month")
                    .HasColumnType("varchar(7)");

                b.Property<long>("budget_month_bytes")
                    .HasColumnType("bigint");

                b.Property<DateTime?>("catalog_sync_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime?>("escrow_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("escrow_code_fp")
                    .HasColumnType("char(16)");

                b.Property<string>("escrow_key_id")
                    .HasColumnType("char(16)");

                b.Property<DateTime?>("last_replicated_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime?>("policy_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("policy_etag")
                    .HasColumnType("varchar(256)");

                // Stored as plain varchar rather than jsonb, so PostgreSQL neither parses nor
                // validates the JSON, and anything past 2048 characters is rejected on write.
                b.Property<string>("policy_json")
                    .HasColumnType("varchar(2048)");

                b.Property<DateTime?>("recovery_checked_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime?>("recovery_expires_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("recovery_id")
                    .HasColumnType("uuid");

                b.Property<Guid?>("recovery_store_id")
                    .HasColumnType("uuid");

                b.Property<DateTime?>("rehydrate_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("rehydrate_cursor")
                    .HasColumnType("varchar(64)");

                b.Property<string>("rehydrate_error")
                    .HasColumnType("varchar(64)");

                b.Property<Guid?>("rehydrate_recovery_id")
                    .HasColumnType("uuid");

                b.Property<string>("rehydrate_state")
                    .HasColumnType("varchar(16)");

                b.Property<DateTime?>("roster_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("roster_sha256")
                    .HasColumnType("char(64)");

                // This state column is nullable, unlike the required state columns of the other
                // tables, so code reading it must handle null.
                b.Property<string>("state")
                    .HasColumnType("varchar(24)");

                b.Property<DateTime?>("state_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("state_reason")
                    .HasColumnType("varchar(64)");

                b.Property<DateTime?>("status_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime?>("updated_at")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("id");

                b.ToTable("BackupCloudState", (string)null);
            });

            // Enrolled device table keyed by device_id, with required hostname, agent version, key
            // thumbprint, public key bytes, fingerprint and status.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupDeviceRecord", b =>
            {
                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                b.Property<string>("agent_version")
                    .IsRequired()
                    .HasColumnType("varchar(64)");

                b.Property<DateTime?>("approved_at")
                    .HasColumnType("timestamp with time zone");

                // Npgsql maps DateTime to timestamp with time zone and expects UTC values on
                // write; the same applies to every such column in this model.
                b.Property<DateTime>("enrolled_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("hostname")
                    .IsRequired()
                    .HasColumnType("varchar(63)");

                b.Property<string>("key_thumbprint")
                    .IsRequired()
                    .HasColumnType("char(64)");

                // Required raw bytes in bytea; an empty array is allowed by the column, only null
                // is refused.
                b.Property<byte[]>("kx_pub")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<DateTime?>("last_seen_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("machine_fingerprint")
                    .IsRequired()
                    .HasColumnType("char(64)");

                b.Property<Guid>("machine_uid")
                    .HasColumnType("uuid");

                b.Property<DateTime?>("revoked_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("status")
                    .IsRequired()
                    .HasColumnType("varchar(16)");

                b.HasKey("device_id");

                // Unique, so two devices can never share a key thumbprint; enrolling a second
                // device with the same thumbprint fails at insert.
                b.HasIndex("key_thumbprint")
                    .IsUnique();

                // Not unique, so several device rows may carry the same machine fingerprint; the
                // index only speeds lookups by it.
                b.HasIndex("machine_fingerprint");

                b.HasIndex("status");

                b.ToTable("BackupDevice", (string)null);
            });

            // Keyed by device_id alone, so it holds one latest retention result per device, and a
            // new run must update the row instead of inserting another.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupDeviceRetentionRecord", b =>
            {
                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                b.Property<bool>("capped")
                    .HasColumnType("boolean");

                b.Property<int>("deferred")
                    .HasColumnType("integer");

                b.Property<bool>("dry_run")
                    .HasColumnType("boolean");

                b.Property<int>("evicted")
                    .HasColumnType("integer");

                b.Property<int>("files")
                    .HasColumnType("integer");

                b.Property<bool>("held")
                    .HasColumnType("boolean");

                b.Property<DateTime>("ran_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("revisions")
                    .HasColumnType("integer");

                b.HasKey("device_id");

                b.ToTable("BackupDeviceRetention", (string)null);
            });

            // One usage summary row per device; all counters are bigint, so totals above the int
            // range, such as byte counts past 2147483647, fit without overflow.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupDeviceUsageRecord", b =>
            {
                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                b.Property<long>("bytes_plain")
                    .HasColumnType("bigint");

                b.Property<long>("bytes_stored")
                    .HasColumnType("bigint");

                b.Property<long>("chunks")
                    .HasColumnType("bigint");

                b.Property<DateTime>("computed_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<long>("deleted_files")
                    .HasColumnType("bigint");

                b.Property<long>("files")
                    .HasColumnType("bigint");

                b.Property<long>("revisions")
                    .HasColumnType("bigint");

                b.HasKey("device_id");

                b.ToTable("BackupDeviceUsage", (string)null);
            });

            // File table with a generated bigint key plus a unique file_uid, so a file can be
            // referred to either by its database number or by its Guid.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupFileRecord", b =>
            {
                // ValueGeneratedOnAdd together with the identity call makes PostgreSQL assign
                // file_id on insert, so new rows leave it at zero and read it back after saving.
                b.Property<long>("file_id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(
                    b.Property<long>("file_id"));

                b.Property<DateTime?>("cloud_deleted_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime>("created_at")
                    .HasColumnType("timestamp with time zone");

                // Nullable plain bigint: a file may have no current revision, and nothing in this
                // model ties the value to an existing BackupRevision row.
                b.Property<long?>("current_revision_id")
                    .HasColumnType("bigint");

                b.Property<DateTime?>("deleted_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                b.Property<Guid>("file_uid")
                    .HasColumnType("uuid");

                b.Property<int>("last_seq")
                    .HasColumnType("integer");

                // Required encrypted path bytes; uniqueness is enforced on path_key below, not on
                // these bytes.
                b.Property<byte[]>("path_enc")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<string>("path_key")
                    .IsRequired()
                    .HasColumnType("char(64)");

                b.Property<Guid>("root_id")
                    .HasColumnType("uuid");

                b.Property<DateTime>("updated_at")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("file_id");

                b.HasIndex("file_uid")
                    .IsUnique();

                // Partial index holding only rows whose deleted_at is set, so scans for a device's
                // deleted files stay small while live rows add nothing to it.
                b.HasIndex("device_id", "deleted_at")
                    .HasFilter("deleted_at IS NOT NULL");

                // Unique with no filter, so a deleted file still occupies its device and path_key
                // pair and a new file at that path cannot be inserted as a separate row.
                b.HasIndex("device_id", "path_key")
                    .IsUnique();

                // Lets a device's files be read per root in file_id order.
                b.HasIndex("device_id", "root_id", "file_id");

                b.ToTable("BackupFile", (string)null);
            });

            // Composite key of hold and file, so each file appears at most once in a given hold.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupHoldItemRecord", b =>
            {
                b.Property<Guid>("hold_id")
                    .HasColumnType("uuid");

                b.Property<long>("file_id")
                    .HasColumnType("bigint");

                // A bigint number, not a timestamp column, so no time zone conversion applies to
                // it.
                b.Property<long>("absent_since_ms")
                    .HasColumnType("bigint");

                b.Property<DateTime>("held_at")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("hold_id", "file_id");

                b.ToTable("BackupHoldItem", (string)null);
            });

            // Hold table; kind and state are required short strings, and the device_id and state
            // index serves lookups of a device's holds in a given state.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupHoldRecord", b =>
            {
                b.Property<Guid>("hold_id")
                    .HasColumnType("uuid");

                b.Property<DateTime>("created_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime?>("decided_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                b.Property<string>("kind")
                    .IsRequired()
                    .HasColumnType("varchar(16)");

                // Non-null integer; an insert that omits it stores zero.
                b.Property<int>("live_count")
                    .HasColumnType("integer");

                b.Property<Guid>("root_id")
                    .HasColumnType("uuid");

                b.Property<string>("state")
                    .IsRequired()
                    .HasColumnType("varchar(16)");

                b.HasKey("hold_id");

                b.HasIndex("device_id", "state");

                b.ToTable("BackupHold", (string)null);
            });

            // Items of an operator restore, keyed by restore and revision, so one restore lists
            // each revision at most once while several of its items can share a file_id.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupOperatorRestoreItemRecord", b =>
            {
                b.Property<Guid>("restore_id")
                    .HasColumnType("uuid");

                b.Property<long>("revision_id")
                    .HasColumnType("bigint");

                b.Property<bool>("conflict_kept")
                    .HasColumnType("boolean");

                // Nullable and at most 32 characters; null leaves the item with no error text.
                b.Property<string>("error")
                    .HasColumnType("varchar(32)");

                b.Property<long>("file_id")
                    .HasColumnType("bigint");

                b.Property<string>("state")
                    .IsRequired()
                    .HasColumnType("varchar(16)");

                b.Property<DateTime>("updated_at")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("restore_id", "revision_id");

                b.ToTable("BackupOperatorRestoreItem", (string)null);
            });

            // Restore request table; the operator name, operator id, reason, mode and state are
            // all required, so an insert missing any of them fails.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupOperatorRestoreRecord", b =>
            {
                b.Property<Guid>("restore_id")
                    .HasColumnType("uuid");

                b.Property<DateTime>("created_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime?>("delivered_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                b.Property<DateTime?>("ended_at")
                    .HasColumnType("timestamp with time zone");

                // Required, unlike delivered_at and ended_at, so every restore is created with an
                // expiry time.
                b.Property<DateTime>("expires_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("mode")
                    .IsRequired()
                    .HasColumnType("varchar(16)");

                b.Property<string>("operator_name")
                    .IsRequired()
                    .HasColumnType("varchar(256)");

                b.Property<string>("operator_sid")
                    .IsRequired()
                    .HasColumnType("varchar(184)");

                // varchar(500): a reason longer than 500 characters is rejected by PostgreSQL on
                // insert.
                b.Property<string>("reason")
                    .IsRequired()
                    .HasColumnType("varchar(500)");

                b.Property<string>("state")
                    .IsRequired()
                    .HasColumnType("varchar(16)");

                b.Property<DateTime>("updated_at")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("restore_id");

                b.HasIndex("created_at");

                b.HasIndex("device_id", "state");

                b.ToTable("BackupOperatorRestore", (string)null);
            });

            // Run reports keyed by device and run, so a second report for the same run collides
            // with the first instead of adding a row.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupReportRecord", b =>
            {
                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                b.Property<Guid>("run_id")
                    .HasColumnType("uuid");

                b.Property<long>("bytes_sent")
                    .HasColumnType("bigint");

                // Start and end times are bigint numbers rather than timestamps; received_at is
                // the only timestamp column and has its own index for time-ordered queries.
                b.Property<long>("ended_ms")
                    .HasColumnType("bigint");

                b.Property<long>("errors")
                    .HasColumnType("bigint");

                b.Property<long>("files_scanned")
                    .HasColumnType("bigint");

                b.Property<long>("files_uploaded")
                    .HasColumnType("bigint");

                b.Property<long>("hard_linked")
                    .HasColumnType("bigint");

                b.Property<long>("locked")
                    .HasColumnType("bigint");

                b.Property<string>("outcome")
                    .IsRequired()
                    .HasColumnType("varchar(16)");

                b.Property<DateTime>("received_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<long>("started_ms")
                    .HasColumnType("bigint");

                b.Property<long>("unreadable")
                    .HasColumnType("bigint");

                b.HasKey("device_id", "run_id");

                b.HasIndex("received_at");

                b.ToTable("BackupReport", (string)null);
            });

            // Chunk list of a revision: row i gives the chunk at position i with its length and
            // hash.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupRevisionChunkRecord", b =>
            {
                b.Property<long>("revision_id")
                    .HasColumnType("bigint");

                b.Property<int>("i")
                    .HasColumnType("integer");

                b.Property<string>("chunk_key")
                    .IsRequired()
                    .HasColumnType("char(64)");

                b.Property<int>("len")
                    .HasColumnType("integer");

                b.Property<string>("sha256")
                    .IsRequired()
                    .HasColumnType("char(64)");

                // Keyed by revision and position, so each position of a revision holds exactly one
                // chunk, while the same chunk_key may recur at several positions or revisions.
                b.HasKey("revision_id", "i");

                // Non-unique index for finding every revision that references a given chunk_key.
                b.HasIndex("chunk_key");

                b.ToTable("BackupRevisionChunk", (string)null);
            });

            // Revision table with a generated bigint key, a unique revision_uid, and a unique seq
            // per file.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupRevisionRecord", b =>
            {
                // Identity key assigned by PostgreSQL on insert, configured the same way as
                // file_id.
                b.Property<long>("revision_id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(
                    b.Property<long>("revision_id"));

                b.Property<int>("attrs")
                    .HasColumnType("integer");

                b.Property<int>("chunk_bytes")
                    .HasColumnType("integer");

                b.Property<int>("chunk_count")
                    .HasColumnType("integer");

                b.Property<DateTime?>("cloud_at")
                    .HasColumnType("timestamp with time zone");

                // Nullable bytes and nullable cloud_state and cloud_at, so a new revision can be
                // saved with no cloud data at all.
                b.Property<byte[]>("cloud_manifest")
                    .HasColumnType("bytea");

                // At most 12 characters; null is meaningful because the pending index below
                // selects exactly the rows where this column is null.
                b.Property<string>("cloud_state")
                    .HasColumnType("varchar(12)");

                b.Property<DateTime>("committed_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<long>("ctime_ms")
                    .HasColumnType("bigint");

                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                b.Property<long>("file_id")
                    .HasColumnType("bigint");

                b.Property<string>("file_sha256")
                    .IsRequired()
                    .HasColumnType("char(64)");

                b.Property<string>("location")
                    .IsRequired()
                    .HasColumnType("varchar(8)");

                b.Property<long>("mtime_ms")
                    .HasColumnType("bigint");

                b.Property<Guid>("revision_uid")
                    .HasColumnType("uuid");

                b.Property<int>("seq")
                    .HasColumnType("integer");

                b.Property<long>("size")
                    .HasColumnType("bigint");

                b.Property<Guid>("upload_id")
                    .HasColumnType("uuid");

                b.HasKey("revision_id");

                b.HasIndex("device_id");

                b.HasIndex("revision_uid")
                    .IsUnique();

                // Partial index named explicitly, covering only rows with null cloud_state; once a
                // value is written the row drops out of the index, so per-device scans in
                // revision_id order stay limited to those rows.
                b.HasIndex("device_id", "revision_id")
                    .HasDatabaseName("IX_BackupRevision_cloud_pending")
                    .HasFilter("cloud_state IS NULL");

                // Unique, so a file cannot have two revisions with the same seq; inserting a
                // duplicate seq for one file_id fails.
                b.HasIndex("file_id", "seq")
                    .IsUnique();

                b.ToTable("BackupRevision", (string)null);
            });

            // Root table keyed by device and root; display and owner names are nullable encrypted
            // bytes, while kind is required.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupRootRecord", b =>
            {
                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                b.Property<Guid>("root_id")
                    .HasColumnType("uuid");

                b.Property<DateTime>("created_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<byte[]>("display_name_enc")
                    .HasColumnType("bytea");

                b.Property<long>("generation")
                    .HasColumnType("bigint");

                b.Property<string>("kind")
                    .IsRequired()
                    .HasColumnType("varchar(16)");

                b.Property<byte[]>("owner_name_enc")
                    .HasColumnType("bytea");

                b.Property<DateTime>("updated_at")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("device_id", "root_id");

                b.ToTable("BackupRoot", (string)null);
            });

            // Keyed by device_id, so each device has at most one roster entry; adopt_until is
            // required and adopted_at stays null until set.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupRosterEntryRecord", b =>
            {
                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                b.Property<DateTime>("adopt_until")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime?>("adopted_at")
                    .HasColumnType("timestamp with time zone");

                // Indexed but not unique, so several entries may carry one fingerprint.
                b.Property<string>("machine_fingerprint")
                    .IsRequired()
                    .HasColumnType("char(64)");

                b.HasKey("device_id");

                b.HasIndex("machine_fingerprint");

                b.ToTable("BackupRosterEntry", (string)null);
            });

            // Store table keyed by a smallint id with no generated value, so inserts must set id;
            // store_id is a separate non-null Guid.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupStoreRecord", b =>
            {
                b.Property<short>("id")
                    .HasColumnType("smallint");

                b.Property<DateTime>("created_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<int?>("gc_last_deleted")
                    .HasColumnType("integer");

                b.Property<DateTime?>("gc_last_run_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("key_id")
                    .HasColumnType("char(16)");

                // Pending and current retention settings are plain varchar text of at most 512
                // characters, not jsonb, and the last result may be up to 1024.
                b.Property<string>("retention_json")
                    .HasColumnType("varchar(512)");

                b.Property<string>("retention_last_result")
                    .HasColumnType("varchar(1024)");

                b.Property<DateTime?>("retention_last_run_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime?>("retention_pending_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("retention_pending_json")
                    .HasColumnType("varchar(512)");

                b.Property<Guid>("store_id")
                    .HasColumnType("uuid");

                b.Property<DateTime?>("sweep_last_run_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime?>("updated_at")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("id");

                b.ToTable("BackupStore", (string)null);
            });

            // Chunk list of an upload, keyed by upload and position the same way the revision
            // chunks are keyed by revision and position.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupUploadChunkRecord", b =>
            {
                b.Property<Guid>("upload_id")
                    .HasColumnType("uuid");

                b.Property<int>("i")
                    .HasColumnType("integer");

                b.Property<string>("chunk_key")
                    .IsRequired()
                    .HasColumnType("char(64)");

                b.Property<int>("len")
                    .HasColumnType("integer");

                // Non-null boolean; rows inserted without it store false, and received_at stays
                // null until set.
                b.Property<bool>("needed")
                    .HasColumnType("boolean");

                b.Property<DateTime?>("received_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("sha256")
                    .IsRequired()
                    .HasColumnType("char(64)");

                b.HasKey("upload_id", "i");

                b.HasIndex("chunk_key");

                b.ToTable("BackupUploadChunk", (string)null);
            });

            // Upload table keyed by an app-supplied Guid, with required hash, encrypted path, path
            // key and state.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupUploadRecord", b =>
            {
                b.Property<Guid>("upload_id")
                    .HasColumnType("uuid");

                b.Property<int>("attrs")
                    .HasColumnType("integer");

                b.Property<int>("chunk_bytes")
                    .HasColumnType("integer");

                b.Property<int>("chunk_count")
                    .HasColumnType("integer");

                b.Property<DateTime>("created_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<long>("ctime_ms")
                    .HasColumnType("bigint");

                b.Property<Guid>("device_id")
                    .HasColumnType("uuid");

                b.Property<DateTime>("expires_at")
                    .HasColumnType("timestamp with time zone");

                // file_id, revision_id and seq are nullable, so an upload row can exist before any
                // file or revision is linked to it.
                b.Property<long?>("file_id")
                    .HasColumnType("bigint");

                b.Property<string>("file_sha256")
                    .IsRequired()
                    .HasColumnType("char(64)");

                b.Property<DateTime>("last_activity_at")
                    .HasColumnType("timestamp with time zone");

                b.Property<long>("mtime_ms")
                    .HasColumnType("bigint");

                b.Property<byte[]>("path_enc")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<string>("path_key")
                    .IsRequired()
                    .HasColumnType("char(64)");

                b.Property<long?>("revision_id")
                    .HasColumnType("bigint");

                b.Property<Guid>("root_id")
                    .HasColumnType("uuid");

                b.Property<int?>("seq")
                    .HasColumnType("integer");

                b.Property<long>("size")
                    .HasColumnType("bigint");

                b.Property<string>("state")
                    .IsRequired()
                    .HasColumnType("varchar(16)");

                b.HasKey("upload_id");

                b.HasIndex("device_id");

                // Unique only among rows whose state equals 'open', so a device can have one open
                // upload per path_key, while rows in any other state may repeat that path freely.
                b.HasIndex("device_id", "path_key")
                    .IsUnique()
                    .HasFilter("state = 'open'");

                // Orders uploads by state then expiry, which serves queries for uploads in a given
                // state past a given expires_at.
                b.HasIndex("state", "expires_at");

                b.ToTable("BackupUpload", (string)null);
            });
#pragma warning restore 612, 618
        }
    }
}
