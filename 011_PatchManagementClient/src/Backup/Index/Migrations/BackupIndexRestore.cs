/*
 * Schema migration for the backup index database, which the DbContext and Migration attributes tie
 * to BackupIndexContext and its migration history. Up adds four columns and a composite index on
 * state and created_ms to the restores table. Down removes them again, index first, so running Up
 * and then Down leaves restores in its earlier shape. BuildTargetModel changes no schema: it
 * records for EF Core the full model of all eight tables as it stands once Up has run. Numeric,
 * boolean and time fields are INTEGER, strings are TEXT and the one byte array is BLOB, following
 * SQLite's storage classes.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace Patch.Management.Client.Backup.Index.Migrations;


/// <summary>
/// EF Core stores the id in the Migration attribute in its history table and applies migrations in
/// the order of these ids, so changing the id makes this migration look not yet applied.
/// </summary>
[DbContext(typeof(BackupIndexContext))]
[Migration("20261009220000_BackupIndexRestore")]
public class BackupIndexRestore   : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // file_id is nullable, so rows already in restores get NULL and no default is needed.
        migrationBuilder.AddColumn<long>(
            name: "file_id",
            table: "restores",
            type: "INTEGER",
            nullable: true);

        // requested_admin is NOT NULL, so existing rows need a default. False is stored as 0 in
        // this INTEGER column.
        migrationBuilder.AddColumn<bool>(
            name: "requested_admin",
            table: "restores",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // root_id is nullable text capped at 36 characters, the same cap as restore_id and
        // roots.root_id in the target model. SQLite doesn't enforce the cap, so it holds only in
        // the EF model.
        migrationBuilder.AddColumn<string>(
            name: "root_id",
            table: "restores",
            type: "TEXT",
            maxLength: 36,
            nullable: true);

        // session_id is NOT NULL, so every restore row that exists before Up receives 0.
        migrationBuilder.AddColumn<int>(
            name: "session_id",
            table: "restores",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        // The index orders by state first and then created_ms, so a lookup that fixes a state can
        // read rows in creation order. A lookup on created_ms alone can't use this index as a
        // prefix.
        migrationBuilder.CreateIndex(
            name: "IX_restores_state_created_ms",
            table: "restores",
            columns: new[] { "state", "created_ms" });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Columns and index are removed in the reverse of the order Up created them. Rolling back
        // discards whatever the four columns hold.
        migrationBuilder.DropIndex(
            name: "IX_restores_state_created_ms",
            table: "restores");

        migrationBuilder.DropColumn(
            name: "file_id",
            table: "restores");

        migrationBuilder.DropColumn(
            name: "requested_admin",
            table: "restores");

        migrationBuilder.DropColumn(
            name: "root_id",
            table: "restores");

        migrationBuilder.DropColumn(
            name: "session_id",
            table: "restores");
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
        // The annotation records which EF Core release built the model and has no effect on the
        // schema.
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.0");

        // Entities are named by string rather than by CLR type, so this model doesn't depend on
        // the current shape of the classes.
        modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupEntryRow", b =>
            {
                // ValueGeneratedOnAdd makes the database assign entry_id on insert, so a new row
                // leaves the key unset.
                b.Property<long>("entry_id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // In nullable fields such as absent_since_ms, NULL marks an unset value.
                // Non-nullable fields such as attempts always hold a number.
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

                // name and name_key are both required and capped at 255 characters, but only
                // name_key takes part in the unique index below.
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

                // root_id is required on entries, while the restores column of the same name
                // allows NULL.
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

                // The synced_* fields are all nullable, so a row can exist with none of them
                // filled in.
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

                // The key is unique over root, parent and name_key. Two entries in one root can
                // share a name_key only under different parent_id values, and inserting a
                // duplicate fails.
                b.HasIndex("root_id", "parent_id", "name_key")
                    .IsUnique();

                // With root and state fixed, this index yields entries in next_attempt_ms order.
                b.HasIndex("root_id", "state", "next_attempt_ms");

                // A null schema name leaves the table in the default schema.
                b.ToTable("entries", (string)null);
            });

        // kv is keyed by a string of at most 64 characters. Its value is required TEXT with no
        // length cap.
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

        modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupRestoreRow", b =>
            {
                // restore_id is a string key that isn't generated, so whoever inserts a row
                // supplies it, up to 36 characters.
                b.Property<string>("restore_id")
                    .HasMaxLength(36)
                    .HasColumnType("TEXT");

                b.Property<long>("bytes_done")
                    .HasColumnType("INTEGER");

                b.Property<long>("bytes_total")
                    .HasColumnType("INTEGER");

                b.Property<long>("created_ms")
                    .HasColumnType("INTEGER");

                // entry_id and file_id are both nullable, so a restore row can refer to either
                // one, both or neither.
                b.Property<long?>("entry_id")
                    .HasColumnType("INTEGER");

                b.Property<string>("error_code")
                    .HasMaxLength(48)
                    .HasColumnType("TEXT");

                b.Property<long?>("file_id")
                    .HasColumnType("INTEGER");

                b.Property<string>("mode")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("TEXT");

                // requested_admin and session_id are non-nullable here, which matches the NOT NULL
                // columns and defaults that Up adds.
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

                b.Property<long>("updated_ms")
                    .HasColumnType("INTEGER");

                b.HasKey("restore_id");

                // This is the index Up creates. The model and the schema must name the same
                // columns in the same order.
                b.HasIndex("state", "created_ms");

                b.ToTable("restores", (string)null);
            });

        // roots uses a string root_id of at most 36 characters as its key, the same cap as the
        // root_id columns in other tables.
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

                // reconciled_generation and server_generation are non-nullable longs, so every
                // root row holds both.
                b.Property<long>("reconciled_generation")
                    .HasColumnType("INTEGER");

                b.Property<bool>("registered")
                    .HasColumnType("INTEGER");

                // root_key is required and capped at 600 characters, and the unique index below
                // allows each value only once across roots.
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

        // runs is keyed by a caller-supplied run_id. Its counters are all non-nullable longs.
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

                // The index on started_ms lets runs be read in start order.
                b.HasIndex("started_ms");

                b.ToTable("runs", (string)null);
            });

        modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupTombstoneRow", b =>
            {
                // tombstone_id is generated by the database on insert, like entry_id and rule_id.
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

                // entry_id and server_file_id are nullable here, while rel_path, root_id and state
                // are required.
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

                // The index covers root and state together, so a lookup that fixes both avoids a
                // full scan.
                b.HasIndex("root_id", "state");

                b.ToTable("tombstones", (string)null);
            });

        modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupUploadRow", b =>
            {
                // upload_id is a caller-supplied string key of at most 36 characters.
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

                // sent_bitmap is a required BLOB, so every upload row must carry a byte array,
                // even an empty one.
                b.Property<byte[]>("sent_bitmap")
                    .IsRequired()
                    .HasColumnType("BLOB");

                b.Property<long>("size")
                    .HasColumnType("INTEGER");

                b.HasKey("upload_id");

                // Unique on entry_id, so there is at most one upload row per entry, and a second
                // insert for the same entry fails.
                b.HasIndex("entry_id")
                    .IsUnique();

                b.ToTable("uploads", (string)null);
            });

        modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupUserRuleRow", b =>
            {
                b.Property<long>("rule_id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // action is required and capped at 16 characters. created_by_sid, entry_id and
                // glob may all be NULL.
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

                // glob is nullable and capped at 260 characters.
                b.Property<string>("glob")
                    .HasMaxLength(260)
                    .HasColumnType("TEXT");

                b.Property<string>("root_id")
                    .IsRequired()
                    .HasMaxLength(36)
                    .HasColumnType("TEXT");

                b.HasKey("rule_id");

                // The index on root_id isn't unique, so one root can have any number of rules.
                b.HasIndex("root_id");

                b.ToTable("user_rules", (string)null);
            });
#pragma warning restore 612, 618
    }
}
