/*
 * Builds the first schema of the SQLite backup index behind BackupIndexContext as an EF Core
 * migration. Up creates eight tables, each with a single-column primary key, and then eight
 * indexes, three of them unique; the indexes come last because each needs its table to exist. Down
 * drops tables. BuildTargetModel declares the same tables as entity types, which EF Core reads as
 * this migration's target model. EF Core records the migration id in its history table once Up has
 * run, and it applies a context's migrations in id order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Patch.Management.Client.Backup.Index.Migrations
{
    [DbContext(typeof(BackupIndexContext))]
    [Migration("20261008120000_BackupIndexEngine")]
    public partial class BackupIndexEngine : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The first schema of the index: the tables of BuildTargetModel below, keyed and indexed
            // as it declares, with no foreign keys.
            migrationBuilder.CreateTable(
                name: "entries",
                columns: table => new
                {
                    entry_id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    root_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    parent_id = table.Column<long>(type: "INTEGER", nullable: false),
                    name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    name_key = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    rel_path = table.Column<string>(type: "TEXT", maxLength: 4096, nullable: false),
                    is_dir = table.Column<bool>(type: "INTEGER", nullable: false),
                    size = table.Column<long>(type: "INTEGER", nullable: false),
                    mtime_ticks = table.Column<long>(type: "INTEGER", nullable: false),
                    ctime_ticks = table.Column<long>(type: "INTEGER", nullable: false),
                    attrs = table.Column<int>(type: "INTEGER", nullable: false),
                    file_ref = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    state = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                    content_sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    server_file_id = table.Column<long>(type: "INTEGER", nullable: true),
                    synced_revision_id = table.Column<long>(type: "INTEGER", nullable: true),
                    synced_sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    synced_size = table.Column<long>(type: "INTEGER", nullable: true),
                    synced_mtime_ticks = table.Column<long>(type: "INTEGER", nullable: true),
                    synced_attrs = table.Column<int>(type: "INTEGER", nullable: true),
                    attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    next_attempt_ms = table.Column<long>(type: "INTEGER", nullable: false),
                    last_error = table.Column<string>(type: "TEXT", maxLength: 48, nullable: true),
                    absent_since_ms = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_entries", x => x.entry_id));

            // The key column is both the primary key and the only lookup path, capped at 64 in the
            // model. The value column has no length limit and can't be null. Inserting a row whose
            // key already exists violates PK_kv, so changing a stored value means updating the
            // existing row rather than adding a new one.
            migrationBuilder.CreateTable(
                name: "kv",
                columns: table => new
                {
                    key = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    value = table.Column<string>(type: "TEXT", nullable: false),
                    updated_ms = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_kv", x => x.key));

            // The restore_id key is a string with no value generation, so each row must carry its
            // id before it is inserted. Here entry_id is nullable, unlike in uploads, so a row can
            // hold a revision_id with no entry. No index covers entry_id, revision_id or state, so
            // a lookup by any of them reads the whole table.
            migrationBuilder.CreateTable(
                name: "restores",
                columns: table => new
                {
                    restore_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    revision_id = table.Column<long>(type: "INTEGER", nullable: false),
                    entry_id = table.Column<long>(type: "INTEGER", nullable: true),
                    mode = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    requested_by_sid = table.Column<string>(type: "TEXT", maxLength: 184, nullable: true),
                    state = table.Column<string>(type: "TEXT", maxLength: 24, nullable: false),
                    error_code = table.Column<string>(type: "TEXT", maxLength: 48, nullable: true),
                    bytes_done = table.Column<long>(type: "INTEGER", nullable: false),
                    bytes_total = table.Column<long>(type: "INTEGER", nullable: false),
                    created_ms = table.Column<long>(type: "INTEGER", nullable: false),
                    updated_ms = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_restores", x => x.restore_id));

            // IX_roots_root_key below allows one row per root_key, while root_id is the primary
            // key. The entries, tombstones and user_rules tables each carry a root_id column of
            // the same type and length (TEXT, 36). With no constraint between the tables, deleting
            // a roots row leaves any rows that carry its root_id in place.
            migrationBuilder.CreateTable(
                name: "roots",
                columns: table => new
                {
                    root_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    root_key = table.Column<string>(type: "TEXT", maxLength: 600, nullable: false),
                    kind = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    policy_hint = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    owner_sid = table.Column<string>(type: "TEXT", maxLength: 184, nullable: true),
                    local_path = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    identity = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    fs = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    state = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    server_generation = table.Column<long>(type: "INTEGER", nullable: false),
                    reconciled_generation = table.Column<long>(type: "INTEGER", nullable: false),
                    registered = table.Column<bool>(type: "INTEGER", nullable: false),
                    last_scan_ms = table.Column<long>(type: "INTEGER", nullable: true),
                    last_complete_scan_ms = table.Column<long>(type: "INTEGER", nullable: true),
                    last_success_ms = table.Column<long>(type: "INTEGER", nullable: true),
                    hold_reason = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    created_ms = table.Column<long>(type: "INTEGER", nullable: false),
                    updated_ms = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_roots", x => x.root_id));

            // Every counter and both timestamps are non-nullable INTEGER columns. A row inserted
            // through the model without setting one of them stores 0, because 0 is the default of
            // a CLR long. No uniqueness applies to started_ms, so two runs may share a start time.
            migrationBuilder.CreateTable(
                name: "runs",
                columns: table => new
                {
                    run_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    kind = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    started_ms = table.Column<long>(type: "INTEGER", nullable: false),
                    ended_ms = table.Column<long>(type: "INTEGER", nullable: false),
                    outcome = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    files_scanned = table.Column<long>(type: "INTEGER", nullable: false),
                    files_uploaded = table.Column<long>(type: "INTEGER", nullable: false),
                    bytes_sent = table.Column<long>(type: "INTEGER", nullable: false),
                    locked = table.Column<long>(type: "INTEGER", nullable: false),
                    unreadable = table.Column<long>(type: "INTEGER", nullable: false),
                    hard_linked = table.Column<long>(type: "INTEGER", nullable: false),
                    errors = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_runs", x => x.run_id));

            // tombstone_id uses SQLite AUTOINCREMENT, so a deleted id is never handed out again.
            // For example, with ids 1 to 3 stored and 3 deleted, the next insert still gets 4.
            // absent_since_ms is required here, while the column of the same name in entries is
            // nullable.
            migrationBuilder.CreateTable(
                name: "tombstones",
                columns: table => new
                {
                    tombstone_id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    root_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    entry_id = table.Column<long>(type: "INTEGER", nullable: true),
                    rel_path = table.Column<string>(type: "TEXT", maxLength: 4096, nullable: false),
                    server_file_id = table.Column<long>(type: "INTEGER", nullable: true),
                    absent_since_ms = table.Column<long>(type: "INTEGER", nullable: false),
                    batch_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
                    hold_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
                    state = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    created_ms = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_tombstones", x => x.tombstone_id));

            // The unique index on entry_id created below allows at most one upload row per
            // entry_id. sent_bitmap is a required BLOB, so every row has to supply a byte array,
            // even an empty one, and never null.
            migrationBuilder.CreateTable(
                name: "uploads",
                columns: table => new
                {
                    upload_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    entry_id = table.Column<long>(type: "INTEGER", nullable: false),
                    plan_sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    file_sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    size = table.Column<long>(type: "INTEGER", nullable: false),
                    chunk_count = table.Column<int>(type: "INTEGER", nullable: false),
                    sent_bitmap = table.Column<byte[]>(type: "BLOB", nullable: false),
                    created_ms = table.Column<long>(type: "INTEGER", nullable: false),
                    expires_ms = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_uploads", x => x.upload_id));

            // entry_id and glob are both nullable, and no constraint requires either of them to be
            // set, so a row may carry only root_id, action and created_ms. rule_id autoincrements,
            // so ids of deleted rules are not reused.
            migrationBuilder.CreateTable(
                name: "user_rules",
                columns: table => new
                {
                    rule_id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    root_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                    entry_id = table.Column<long>(type: "INTEGER", nullable: true),
                    glob = table.Column<string>(type: "TEXT", maxLength: 260, nullable: true),
                    action = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    created_by_sid = table.Column<string>(type: "TEXT", maxLength: 184, nullable: true),
                    created_ms = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_user_rules", x => x.rule_id));

            // A non-unique index on a nullable column. Many rows can share one file_ref value or
            // hold null, and equality lookups on file_ref use this index instead of scanning
            // entries.
            migrationBuilder.CreateIndex(name: "IX_entries_file_ref", table: "entries", column: "file_ref");

            // Under one root_id and parent_id, each name_key can occur once. For example,
            // inserting a second row with root_id "r", parent_id 5 and name_key "x" fails with a
            // UNIQUE constraint error, while the same name_key under parent_id 6 is accepted.
            // Uniqueness is checked on name_key, not name, so two rows may share a name if their
            // name_key values differ.
            migrationBuilder.CreateIndex(
                name: "IX_entries_root_id_parent_id_name_key",
                table: "entries",
                columns: new[] { "root_id", "parent_id", "name_key" },
                unique: true);

            // SQLite can use this composite index for a filter on root_id, on root_id and state,
            // or on both plus a range on next_attempt_ms, such as root_id = ? AND state = ? AND
            // next_attempt_ms <= ?. Rows come out in next_attempt_ms order within one root and
            // state. A filter on state or next_attempt_ms alone cannot seek into it, because
            // root_id is the leading column.
            migrationBuilder.CreateIndex(
                name: "IX_entries_root_id_state_next_attempt_ms",
                table: "entries",
                columns: new[] { "root_id", "state", "next_attempt_ms" });

            // root_key is compared with SQLite's default BINARY collation, since none is set here.
            // Two keys that differ only in letter case therefore count as distinct and can both be
            // stored.
            migrationBuilder.CreateIndex(name: "IX_roots_root_key", table: "roots", column: "root_key", unique: true);

            // A non-unique index, so duplicate start times are allowed. It serves ordering by
            // started_ms and range filters on it.
            migrationBuilder.CreateIndex(name: "IX_runs_started_ms", table: "runs", column: "started_ms");

            // Serves lookups by root_id, or by root_id and state together. A lookup by state alone
            // cannot seek into it.
            migrationBuilder.CreateIndex(
                name: "IX_tombstones_root_id_state",
                table: "tombstones",
                columns: new[] { "root_id", "state" });

            // Enforces one upload row per entry_id. Storing a new upload for an entry that already
            // has one means deleting or updating the old row first, or the insert fails.
            migrationBuilder.CreateIndex(name: "IX_uploads_entry_id", table: "uploads", column: "entry_id", unique: true);

            // Non-unique, since one root can have many rules. Lookups by root_id use it instead of
            // scanning user_rules.
            migrationBuilder.CreateIndex(name: "IX_user_rules_root_id", table: "user_rules", column: "root_id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQLite drops a table's indexes along with the table, so Down calls DropTable only.
            // With no constraints between the tables, the order of the drops doesn't matter.
            migrationBuilder.DropTable(
                name: "entries");

            migrationBuilder.DropTable(
                name: "restores");

            migrationBuilder.DropTable(
                name: "roots");

            // Dropping a table also deletes its rows, so running Down against a populated index
            // discards that data with no copy kept.
            migrationBuilder.DropTable(
                name: "runs");

            migrationBuilder.DropTable(
                name: "tombstones");

            migrationBuilder.DropTable(
                name: "uploads");

            migrationBuilder.DropTable(
                name: "user_rules");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.0");

            // Entity types are named by string rather than by typeof, so this model does not need
            // the entity classes in order to compile. The entities list their key first and then
            // their other properties in alphabetical order.
            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupEntryRow", b =>
                {
                    // Marked as generated on add, so EF Core leaves entry_id out of an INSERT and
                    // reads back the value SQLite assigns.
                    b.Property<long>("entry_id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Nullable here, matching nullable: true in Up; every long? property in this
                    // model maps to a nullable column.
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

                    // SQLite has no boolean column type, so a bool is stored in an INTEGER column
                    // as 0 or 1.
                    b.Property<bool>("is_dir")
                        .HasColumnType("INTEGER");

                    b.Property<string>("last_error")
                        .HasMaxLength(48)
                        .HasColumnType("TEXT");

                    b.Property<long>("mtime_ticks")
                        .HasColumnType("INTEGER");

                    // Strings are nullable by default, so only the properties that carry
                    // IsRequired map to NOT NULL columns. SQLite does not enforce HasMaxLength on
                    // TEXT; the limit is kept in the model only.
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

                    // Required, so every entry stores some number here, and nothing in the schema
                    // ties that number to an existing entry_id.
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

                    // Required text of up to 24 characters. As the second column of the composite
                    // index, it narrows lookups within one root.
                    b.Property<string>("state")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    // The synced_ columns are all nullable and independent of each other, so a row
                    // can have content_sha256 set while every synced_ value is null.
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

                    // The null schema argument maps the entity to a table with no schema name,
                    // which fits SQLite, a database without schemas.
                    b.ToTable("entries", (string)null);
                });

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupIndexKv", b =>
                {
                    b.Property<string>("key")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<long>("updated_ms")
                        .HasColumnType("INTEGER");

                    // Required but without HasMaxLength, so the model sets no length for kv
                    // values.
                    b.Property<string>("value")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("key");

                    b.ToTable("kv", (string)null);
                });

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupRestoreRow", b =>
                {
                    // No ValueGeneratedOnAdd on this string key, so EF Core sends whatever
                    // restore_id the entity carries and generates none.
                    b.Property<string>("restore_id")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<long>("bytes_done")
                        .HasColumnType("INTEGER");

                    b.Property<long>("bytes_total")
                        .HasColumnType("INTEGER");

                    b.Property<long>("created_ms")
                        .HasColumnType("INTEGER");

                    // Nullable, so a restore row can exist without an entry_id.
                    b.Property<long?>("entry_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("error_code")
                        .HasMaxLength(48)
                        .HasColumnType("TEXT");

                    b.Property<string>("mode")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("requested_by_sid")
                        .HasMaxLength(184)
                        .HasColumnType("TEXT");

                    b.Property<long>("revision_id")
                        .HasColumnType("INTEGER");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<long>("updated_ms")
                        .HasColumnType("INTEGER");

                    b.HasKey("restore_id");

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

                    // Both generation counters are required longs, so a roots row written without
                    // them stores 0 in each.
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

                    // Mirrors IX_roots_root_key. Adding a second root with an existing root_key
                    // fails on save.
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

                    // A string key with no value generation, so each run row needs its run_id set
                    // before it is saved.
                    b.HasKey("run_id");

                    b.HasIndex("started_ms");

                    b.ToTable("runs", (string)null);
                });

            modelBuilder.Entity("Patch.Management.Client.Backup.Index.BackupTombstoneRow", b =>
                {
                    // Generated on add, so SQLite assigns the id on insert, as it does for
                    // entry_id.
                    b.Property<long>("tombstone_id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Required, so every tombstone row has a value here, unlike absent_since_ms in
                    // entries.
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

                    // Required byte array mapped to BLOB. Null fails the NOT NULL constraint,
                    // while an empty array is stored.
                    b.Property<byte[]>("sent_bitmap")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<long>("size")
                        .HasColumnType("INTEGER");

                    b.HasKey("upload_id");

                    // Mirrors IX_uploads_entry_id, so EF Core knows entry_id is unique across
                    // uploads.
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

                    // entry_id and glob are both optional, and the model sets no rule that one of
                    // them must be present.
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

                    // Non-unique index on root_id, matching IX_user_rules_root_id.
                    b.HasIndex("root_id");

                    // Maps the entity to the user_rules table with no schema name, as for every
                    // other entity in this model.
                    b.ToTable("user_rules", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
