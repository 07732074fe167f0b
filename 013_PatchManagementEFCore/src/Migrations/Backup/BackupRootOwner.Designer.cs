using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Patch.Management.EFCore.Backup;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Backup;

[DbContext(typeof(BackupDbContext))]
[Migration("20261010201407_BackupRootOwner")]
public partial class BackupRootOwner : Migration
{
    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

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

                    b.Property<Guid?>("hold_id")
                        .HasColumnType("uuid");

                    b.Property<Guid>("root_id")
                        .HasColumnType("uuid");

                    b.HasKey("device_id", "batch_id");

                    b.HasIndex("created_at");

                    b.HasIndex("device_id", "root_id", "created_at");

                    b.ToTable("BackupChangeBatch");
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupChunkRecord", b =>
                {
                    b.Property<string>("chunk_key")
                        .HasColumnType("char(64)");

                    b.Property<string>("cloud_sha256")
                        .HasColumnType("char(64)");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<DateTime?>("orphaned_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("size_plain")
                        .HasColumnType("integer");

                    b.Property<int>("size_stored")
                        .HasColumnType("integer");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasColumnType("varchar(8)");

                    b.Property<string>("stored_sha256")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.HasKey("chunk_key");

                    b.HasIndex("device_id", "state");

                    b.ToTable("BackupChunk");
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupCloudStateRecord", b =>
                {
                    b.Property<short>("id")
                        .HasColumnType("smallint");

                    b.Property<DateTime?>("bound_at")
                        .HasColumnType("timestamp with time zone");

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

                    b.ToTable("BackupCloudState");
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupDeviceRecord", b =>
                {
                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<string>("agent_version")
                        .IsRequired()
                        .HasColumnType("varchar(64)");

                    b.Property<DateTime?>("approved_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTime>("enrolled_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("hostname")
                        .IsRequired()
                        .HasColumnType("varchar(63)");

                    b.Property<string>("key_thumbprint")
                        .IsRequired()
                        .HasColumnType("char(64)");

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

                    b.HasIndex("key_thumbprint")
                        .IsUnique();

                    b.HasIndex("machine_fingerprint");

                    b.HasIndex("status");

                    b.ToTable("BackupDevice");
                });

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

                    b.ToTable("BackupDeviceRetention");
                });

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

                    b.ToTable("BackupDeviceUsage");
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupFileRecord", b =>
                {
                    b.Property<long>("file_id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("file_id"));

                    b.Property<DateTime?>("cloud_deleted_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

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

                    b.HasIndex("device_id", "deleted_at")
                        .HasFilter("deleted_at IS NOT NULL");

                    b.HasIndex("device_id", "path_key")
                        .IsUnique();

                    b.HasIndex("device_id", "root_id", "file_id");

                    b.ToTable("BackupFile");
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupHoldItemRecord", b =>
                {
                    b.Property<Guid>("hold_id")
                        .HasColumnType("uuid");

                    b.Property<long>("file_id")
                        .HasColumnType("bigint");

                    b.Property<long>("absent_since_ms")
                        .HasColumnType("bigint");

                    b.Property<DateTime>("held_at")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("hold_id", "file_id");

                    b.ToTable("BackupHoldItem");
                });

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

                    b.Property<int>("live_count")
                        .HasColumnType("integer");

                    b.Property<Guid>("root_id")
                        .HasColumnType("uuid");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasColumnType("varchar(16)");

                    b.HasKey("hold_id");

                    b.HasIndex("device_id", "state");

                    b.ToTable("BackupHold");
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupOperatorRestoreItemRecord", b =>
                {
                    b.Property<Guid>("restore_id")
                        .HasColumnType("uuid");

                    b.Property<long>("revision_id")
                        .HasColumnType("bigint");

                    b.Property<bool>("conflict_kept")
                        .HasColumnType("boolean");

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

                    b.ToTable("BackupOperatorRestoreItem");
                });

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

                    b.Property<DateTime>("expires_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("mode")
                        .IsRequired()
                        .HasColumnType("varchar(8)");

                    b.Property<string>("operator_name")
                        .IsRequired()
                        .HasColumnType("varchar(256)");

                    b.Property<string>("operator_sid")
                        .IsRequired()
                        .HasColumnType("varchar(184)");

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

                    b.ToTable("BackupOperatorRestore");
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupReportRecord", b =>
                {
                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<Guid>("run_id")
                        .HasColumnType("uuid");

                    b.Property<long>("bytes_sent")
                        .HasColumnType("bigint");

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

                    b.ToTable("BackupReport");
                });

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

                    b.HasKey("revision_id", "i");

                    b.HasIndex("chunk_key");

                    b.ToTable("BackupRevisionChunk");
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupRevisionRecord", b =>
                {
                    b.Property<long>("revision_id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("revision_id"));

                    b.Property<int>("attrs")
                        .HasColumnType("integer");

                    b.Property<int>("chunk_bytes")
                        .HasColumnType("integer");

                    b.Property<int>("chunk_count")
                        .HasColumnType("integer");

                    b.Property<DateTime?>("cloud_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<byte[]>("cloud_manifest")
                        .HasColumnType("bytea");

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

                    b.HasIndex("device_id", "revision_id")
                        .HasDatabaseName("IX_BackupRevision_cloud_pending")
                        .HasFilter("cloud_state IS NULL");

                    b.HasIndex("file_id", "seq")
                        .IsUnique();

                    b.ToTable("BackupRevision");
                });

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

                    b.ToTable("BackupRoot");
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupRosterEntryRecord", b =>
                {
                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<DateTime>("adopt_until")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTime?>("adopted_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("machine_fingerprint")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.HasKey("device_id");

                    b.HasIndex("machine_fingerprint");

                    b.ToTable("BackupRosterEntry");
                });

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

                    b.ToTable("BackupStore");
                });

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

                    b.Property<bool>("needed")
                        .HasColumnType("boolean");

                    b.Property<DateTime?>("received_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("sha256")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.HasKey("upload_id", "i");

                    b.HasIndex("chunk_key");

                    b.ToTable("BackupUploadChunk");
                });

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

                    b.HasIndex("device_id", "path_key")
                        .IsUnique()
                        .HasFilter("state = 'open'");

                    b.HasIndex("state", "expires_at");

                    b.ToTable("BackupUpload");
                });
#pragma warning restore 612, 618
    }
}
