using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Patch.Management.EFCore.Backup;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Backup
{
    [DbContext(typeof(BackupDbContext))]
    [Migration("20261009172250_BackupStoreV2")]
    public partial class BackupStoreV2 : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // This is the model as of this migration, and EF Core diffs the next migration against
            // it. A hand edit here changes what later migrations generate, not the database.
            // PostgreSQL cuts identifiers at 63 bytes, and this annotation makes EF shorten longer
            // generated index and key names to fit.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // No entity here declares a relationship, so the database enforces no link between
            // these tables and nothing cascades on delete. Dependent rows must be removed by code.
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

                    // batch_id is unique only within a device; the same batch_id under two devices
                    // makes two rows.
                    b.HasKey("device_id", "batch_id");

                    b.HasIndex("created_at");

                    // Leading device_id and root_id serve per-root lookups ordered by created_at.
                    // The single created_at index covers scans across all devices.
                    b.HasIndex("device_id", "root_id", "created_at");

                    // No schema is given, so the table goes in the connection's default schema.
                    b.ToTable("BackupChangeBatch", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupChunkRecord", b =>
                {
                    // char(64) is fixed width: PostgreSQL pads shorter values with spaces and
                    // rejects longer ones.
                    b.Property<string>("chunk_key")
                        .HasColumnType("char(64)");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<DateTime?>("orphaned_at")
                        .HasColumnType("timestamp with time zone");

                    // integer caps one chunk's size at 2,147,483,647 bytes. Sums across chunks
                    // need bigint, as in BackupDeviceUsage.
                    b.Property<int>("size_plain")
                        .HasColumnType("integer");

                    b.Property<int>("size_stored")
                        .HasColumnType("integer");

                    // varchar(8): a longer state value fails the write instead of being cut.
                    b.Property<string>("state")
                        .IsRequired()
                        .HasColumnType("varchar(8)");

                    b.Property<string>("stored_sha256")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    // chunk_key alone is the key, so a chunk row is shared across the whole table.
                    // Inserting the same key for a second device conflicts rather than adding a
                    // row, and device_id keeps only one device.
                    b.HasKey("chunk_key");

                    b.HasIndex("device_id", "state");

                    b.ToTable("BackupChunk", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupDeviceRecord", b =>
                {
                    // No value generation is configured for device_id, so code must assign it
                    // before insert.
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

                    // One device row per key thumbprint, revoked rows included, so enrolling again
                    // with the same key conflicts with the old row.
                    b.HasIndex("key_thumbprint")
                        .IsUnique();

                    // Not unique: several device rows may share one machine fingerprint.
                    b.HasIndex("machine_fingerprint");

                    b.HasIndex("status");

                    b.ToTable("BackupDevice", (string)null);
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

                    // device_id alone is the key, so a device has at most one usage row.
                    // Recomputing must update that row, not add another.
                    b.HasKey("device_id");

                    b.ToTable("BackupDeviceUsage", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupFileRecord", b =>
                {
                    b.Property<long>("file_id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    // GENERATED BY DEFAULT lets an insert supply its own file_id. That does not
                    // advance the identity sequence, so a later generated value can collide with
                    // it.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("file_id"));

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

                    // This partial index holds only soft-deleted files. A query uses it only if
                    // its WHERE clause implies deleted_at IS NOT NULL.
                    b.HasIndex("device_id", "deleted_at")
                        .HasFilter("deleted_at IS NOT NULL");

                    // This index is unique and has no deleted_at filter, so a soft-deleted file
                    // still holds its path. A new file at the same path on the same device
                    // conflicts unless it takes over the existing row. This applies across roots
                    // too, since root_id is not part of this index.
                    b.HasIndex("device_id", "path_key")
                        .IsUnique();

                    b.HasIndex("device_id", "root_id", "file_id");

                    b.ToTable("BackupFile", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupHoldItemRecord", b =>
                {
                    b.Property<Guid>("hold_id")
                        .HasColumnType("uuid");

                    b.Property<long>("file_id")
                        .HasColumnType("bigint");

                    // A millisecond count kept as bigint, unlike held_at, which is a timestamp
                    // with time zone.
                    b.Property<long>("absent_since_ms")
                        .HasColumnType("bigint");

                    b.Property<DateTime>("held_at")
                        .HasColumnType("timestamp with time zone");

                    // A file appears at most once per hold; adding it to the same hold again
                    // conflicts.
                    b.HasKey("hold_id", "file_id");

                    b.ToTable("BackupHoldItem", (string)null);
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

                    b.ToTable("BackupHold", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupReportRecord", b =>
                {
                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<Guid>("run_id")
                        .HasColumnType("uuid");

                    b.Property<long>("bytes_sent")
                        .HasColumnType("bigint");

                    // started_ms and ended_ms are bigint milliseconds, not timestamps. For
                    // example, started 5000 and ended 65000 spans 60000 ms, one minute.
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

                    // One report per device and run_id; sending the same run again conflicts
                    // instead of adding a row.
                    b.HasKey("device_id", "run_id");

                    b.HasIndex("received_at");

                    b.ToTable("BackupReport", (string)null);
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

                    // (revision_id, i) is unique, so each i holds one chunk per revision. The same
                    // chunk_key may appear at several i values or in many revisions.
                    b.HasKey("revision_id", "i");

                    // Lets the revisions that reference a chunk be found by key without scanning
                    // the table.
                    b.HasIndex("chunk_key");

                    b.ToTable("BackupRevisionChunk", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupRevisionRecord", b =>
                {
                    b.Property<long>("revision_id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("revision_id"));

                    b.Property<int>("attrs")
                        .HasColumnType("integer");

                    // chunk_bytes and chunk_count are integer, capped at 2,147,483,647, while size
                    // is bigint.
                    b.Property<int>("chunk_bytes")
                        .HasColumnType("integer");

                    b.Property<int>("chunk_count")
                        .HasColumnType("integer");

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

                    // seq cannot repeat within a file; a second revision with the same seq for one
                    // file conflicts.
                    b.HasIndex("file_id", "seq")
                        .IsUnique();

                    b.ToTable("BackupRevision", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupRootRecord", b =>
                {
                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<Guid>("root_id")
                        .HasColumnType("uuid");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<long>("generation")
                        .HasColumnType("bigint");

                    b.Property<string>("kind")
                        .IsRequired()
                        .HasColumnType("varchar(16)");

                    b.Property<DateTime>("updated_at")
                        .HasColumnType("timestamp with time zone");

                    // root_id is unique only within a device.
                    b.HasKey("device_id", "root_id");

                    b.ToTable("BackupRoot", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupStoreRecord", b =>
                {
                    // id is not generated, so each row needs an explicit id in the smallint range
                    // -32768..32767.
                    b.Property<short>("id")
                        .HasColumnType("smallint");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    // None of these string columns is marked required, so each may be null.
                    b.Property<string>("key_id")
                        .HasColumnType("char(16)");

                    // retention_json and retention_pending_json hold at most 512 characters; a
                    // longer document fails the write instead of being truncated.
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

                    b.Property<DateTime?>("updated_at")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("id");

                    b.ToTable("BackupStore", (string)null);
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

                    // Null until the chunk is received.
                    b.Property<DateTime?>("received_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("sha256")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    // Same layout as BackupRevisionChunk: at most one row per upload and i.
                    b.HasKey("upload_id", "i");

                    b.HasIndex("chunk_key");

                    b.ToTable("BackupUploadChunk", (string)null);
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

                    // file_id, revision_id and seq are nullable here, though the matching
                    // BackupRevision columns are not.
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

                    // At most one open upload per device and path, while uploads in any other
                    // state leave the path free. The filter compares the exact literal 'open', so
                    // a state stored in another case or spelling is not covered.
                    b.HasIndex("device_id", "path_key")
                        .IsUnique()
                        .HasFilter("state = 'open'");

                    // Serves lookups by state over an expires_at range, such as open uploads past
                    // their expiry.
                    b.HasIndex("state", "expires_at");

                    b.ToTable("BackupUpload", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
