using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Patch.Management.Client.Backup.Index.Migrations
{
    [DbContext(typeof(BackupIndexContext))]
    [Migration("20261010193651_BackupIndexOperator")]
    public partial class BackupIndexOperator
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.0");

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupEntryRow", b =>
                {
                    b.Property<long>("entry_id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long?>("absent_since_ms")
                        .HasColumnType("INTEGER");

                    b.Property<int>("attempts")
                        .HasColumnType("INTEGER");

                    b.Property<int>("attrs")
                        .HasColumnType("INTEGER");

                    b.Property<string>("content_sha256")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("ctime_ticks")
                        .HasColumnType("INTEGER");

                    b.Property<string>("file_ref")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<bool>("is_dir")
                        .HasColumnType("INTEGER");

                    b.Property<string>("last_error")
                        .HasMaxLength(48)
                        .HasColumnType("TEXT");

                    b.Property<long>("mtime_ticks")
                        .HasColumnType("INTEGER");

                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<string>("name_key")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("TEXT");

                    b.Property<long>("next_attempt_ms")
                        .HasColumnType("INTEGER");

                    b.Property<long>("parent_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("rel_path")
                        .IsRequired()
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    b.Property<string>("root_id")
                        .IsRequired()
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<long?>("server_file_id")
                        .HasColumnType("INTEGER");

                    b.Property<long>("size")
                        .HasColumnType("INTEGER");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<int?>("synced_attrs")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("synced_mtime_ticks")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("synced_revision_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("synced_sha256")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long?>("synced_size")
                        .HasColumnType("INTEGER");

                    b.HasKey("entry_id");

                    b.HasIndex("file_ref");

                    b.HasIndex("root_id", "parent_id", "name_key")
                        .IsUnique();

                    b.HasIndex("root_id", "state", "next_attempt_ms");

                    b.ToTable("entries", (string)null);
                });

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupIndexKv", b =>
                {
                    b.Property<string>("key")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("updated_ms")
                        .HasColumnType("INTEGER");

                    b.Property<string>("value")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("key");

                    b.ToTable("kv", (string)null);
                });

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupNoticeRow", b =>
                {
                    b.Property<string>("notice_id")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<long>("created_ms")
                        .HasColumnType("INTEGER");

                    b.Property<string>("operator_restore_id")
                        .IsRequired()
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<string>("owner_sid")
                        .HasMaxLength(184)
                        .HasColumnType("TEXT");

                    b.Property<long?>("read_ms")
                        .HasColumnType("INTEGER");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<long>("updated_ms")
                        .HasColumnType("INTEGER");

                    b.HasKey("notice_id");

                    b.HasIndex("owner_sid");

                    b.HasIndex("operator_restore_id", "owner_sid")
                        .IsUnique();

                    b.ToTable("notices", (string)null);
                });

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupOperatorRow", b =>
                {
                    b.Property<string>("restore_id")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<long>("created_ms")
                        .HasColumnType("INTEGER");

                    b.Property<string>("mode")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("operator_name")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("reason")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("reported_state")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<long>("requested_ms")
                        .HasColumnType("INTEGER");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<long>("updated_ms")
                        .HasColumnType("INTEGER");

                    b.HasKey("restore_id");

                    b.HasIndex("state");

                    b.ToTable("operator_restores", (string)null);
                });

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupRestoreRow", b =>
                {
                    b.Property<string>("restore_id")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<long>("bytes_done")
                        .HasColumnType("INTEGER");

                    b.Property<long>("bytes_total")
                        .HasColumnType("INTEGER");

                    b.Property<string>("conflict_name")
                        .HasMaxLength(260)
                        .HasColumnType("TEXT");

                    b.Property<long>("created_ms")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("entry_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("error_code")
                        .HasMaxLength(48)
                        .HasColumnType("TEXT");

                    b.Property<long?>("file_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("final_name")
                        .HasMaxLength(260)
                        .HasColumnType("TEXT");

                    b.Property<string>("mode")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("operator_restore_id")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<bool>("requested_admin")
                        .HasColumnType("INTEGER");

                    b.Property<string>("requested_by_sid")
                        .HasMaxLength(184)
                        .HasColumnType("TEXT");

                    b.Property<long>("revision_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("root_id")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<int>("session_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<string>("target_path")
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    b.Property<long>("updated_ms")
                        .HasColumnType("INTEGER");

                    b.HasKey("restore_id");

                    b.HasIndex("operator_restore_id");

                    b.HasIndex("state", "created_ms");

                    b.ToTable("restores", (string)null);
                });

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupRootRow", b =>
                {
                    b.Property<string>("root_id")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<long>("created_ms")
                        .HasColumnType("INTEGER");

                    b.Property<string>("fs")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("hold_reason")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("identity")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("kind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<long?>("last_complete_scan_ms")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("last_scan_ms")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("last_success_ms")
                        .HasColumnType("INTEGER");

                    b.Property<string>("local_path")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<string>("owner_sid")
                        .HasMaxLength(184)
                        .HasColumnType("TEXT");

                    b.Property<string>("policy_hint")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("reconciled_generation")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("registered")
                        .HasColumnType("INTEGER");

                    b.Property<string>("root_key")
                        .IsRequired()
                        .HasMaxLength(600)
                        .HasColumnType("TEXT");

                    b.Property<long>("server_generation")
                        .HasColumnType("INTEGER");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<long>("updated_ms")
                        .HasColumnType("INTEGER");

                    b.HasKey("root_id");

                    b.HasIndex("root_key")
                        .IsUnique();

                    b.ToTable("roots", (string)null);
                });

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupRunRow", b =>
                {
                    b.Property<string>("run_id")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<long>("bytes_sent")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ended_ms")
                        .HasColumnType("INTEGER");

                    b.Property<long>("errors")
                        .HasColumnType("INTEGER");

                    b.Property<long>("files_scanned")
                        .HasColumnType("INTEGER");

                    b.Property<long>("files_uploaded")
                        .HasColumnType("INTEGER");

                    b.Property<long>("hard_linked")
                        .HasColumnType("INTEGER");

                    b.Property<string>("kind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<long>("locked")
                        .HasColumnType("INTEGER");

                    b.Property<string>("outcome")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<long>("started_ms")
                        .HasColumnType("INTEGER");

                    b.Property<long>("unreadable")
                        .HasColumnType("INTEGER");

                    b.HasKey("run_id");

                    b.HasIndex("started_ms");

                    b.ToTable("runs", (string)null);
                });

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupTombstoneRow", b =>
                {
                    b.Property<long>("tombstone_id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long>("absent_since_ms")
                        .HasColumnType("INTEGER");

                    b.Property<string>("batch_id")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<long>("created_ms")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("entry_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("hold_id")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<string>("rel_path")
                        .IsRequired()
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    b.Property<string>("root_id")
                        .IsRequired()
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<long?>("server_file_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.HasKey("tombstone_id");

                    b.HasIndex("root_id", "state");

                    b.ToTable("tombstones", (string)null);
                });

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupUploadRow", b =>
                {
                    b.Property<string>("upload_id")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<int>("chunk_count")
                        .HasColumnType("INTEGER");

                    b.Property<long>("created_ms")
                        .HasColumnType("INTEGER");

                    b.Property<long>("entry_id")
                        .HasColumnType("INTEGER");

                    b.Property<long>("expires_ms")
                        .HasColumnType("INTEGER");

                    b.Property<string>("file_sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("plan_sha256")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("sent_bitmap")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<long>("size")
                        .HasColumnType("INTEGER");

                    b.HasKey("upload_id");

                    b.HasIndex("entry_id")
                        .IsUnique();

                    b.ToTable("uploads", (string)null);
                });

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupUserRuleRow", b =>
                {
                    b.Property<long>("rule_id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("action")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("created_by_sid")
                        .HasMaxLength(184)
                        .HasColumnType("TEXT");

                    b.Property<long>("created_ms")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("entry_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("glob")
                        .HasMaxLength(260)
                        .HasColumnType("TEXT");

                    b.Property<string>("root_id")
                        .IsRequired()
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.HasKey("rule_id");

                    b.HasIndex("root_id");

                    b.ToTable("user_rules", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
