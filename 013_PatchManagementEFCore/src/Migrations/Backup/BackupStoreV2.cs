/*
 * Extends a PostgreSQL schema for backup storage. Up adds seven nullable columns to the existing
 * BackupStore table, creates twelve tables, each with a primary key, and then builds seventeen
 * indexes over them. Down drops those tables and then the added columns. Entity Framework Core
 * runs Up when this migration is applied and Down when it is reverted. The tables share identifier
 * columns such as device_id, root_id, file_id, upload_id, revision_id, hold_id and chunk_key, but
 * no foreign keys are declared, so the database checks only keys, uniqueness, nullability and
 * column types.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Patch.Management.EFCore.Backup;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Backup;

public partial class BackupStoreV2 : Migration
{
    /// <summary>
    /// Adds the store's key and retention columns and the tables of the accounted store (roots,
    /// files, revisions, chunks, uploads, change batches, holds, reports, usage): the reverse of
    /// <see cref="Down"/>, as the target model in BackupStoreV2.Designer.cs describes them.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every column added to BackupStore is nullable and has no default. Existing rows
        // therefore stay valid and read NULL here until something writes a value; a non-null
        // column without a default would make the ALTER fail on a table that already has rows.
        // char(16) pads shorter values with spaces and rejects longer ones.
        migrationBuilder.AddColumn<string>(
            name: "key_id",
            table: "BackupStore",
            type: "char(16)",
            nullable: true);

        // varchar(512) rejects a longer string on insert or update rather than truncating it, so
        // whatever writes this JSON has to keep it within 512 characters.
        migrationBuilder.AddColumn<string>(
            name: "retention_json",
            table: "BackupStore",
            type: "varchar(512)",
            nullable: true);

        // Allows twice the length of the JSON columns, up to 1024 characters; PostgreSQL rejects
        // anything longer.
        migrationBuilder.AddColumn<string>(
            name: "retention_last_result",
            table: "BackupStore",
            type: "varchar(1024)",
            nullable: true);

        // timestamp with time zone stores an instant normalized to UTC, not the wall-clock text it
        // was given.
        migrationBuilder.AddColumn<DateTime>(
            name: "retention_last_run_at",
            table: "BackupStore",
            type: "timestamp with time zone",
            nullable: true);

        // Nullable like the other retention columns, so NULL means no value, not a sentinel time.
        migrationBuilder.AddColumn<DateTime>(
            name: "retention_pending_at",
            table: "BackupStore",
            type: "timestamp with time zone",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "retention_pending_json",
            table: "BackupStore",
            type: "varchar(512)",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "updated_at",
            table: "BackupStore",
            type: "timestamp with time zone",
            nullable: true);

        // Keyed by the pair (device_id, batch_id), so the same batch_id may appear once for each
        // device. hold_id is the only optional column here.
        migrationBuilder.CreateTable(
            name: "BackupChangeBatch",
            columns: table => new
            {
                device_id = table.Column<Guid>(type: "uuid", nullable: false),
                batch_id = table.Column<Guid>(type: "uuid", nullable: false),
                acked = table.Column<int>(type: "integer", nullable: false),
                applied = table.Column<int>(type: "integer", nullable: false),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                generation = table.Column<long>(type: "bigint", nullable: false),
                hold_id = table.Column<Guid>(type: "uuid", nullable: true),
                root_id = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                // device_id leads this composite key, so a lookup by batch_id alone cannot use it.
                table.PrimaryKey("PK_BackupChangeBatch", x => new { x.device_id, x.batch_id });
            });

        // chunk_key alone is the primary key, so there is one row per key across all devices; a
        // second row with the same key fails even when it belongs to another device. char(64) fits
        // exactly the 64 characters of a hex-encoded SHA-256 digest for stored_sha256. size_plain
        // and size_stored are integer, so each is capped at 2,147,483,647 bytes.
        migrationBuilder.CreateTable(
            name: "BackupChunk",
            columns: table => new
            {
                chunk_key = table.Column<string>(type: "char(64)", nullable: false),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                device_id = table.Column<Guid>(type: "uuid", nullable: false),
                orphaned_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                size_plain = table.Column<int>(type: "integer", nullable: false),
                size_stored = table.Column<int>(type: "integer", nullable: false),
                state = table.Column<string>(type: "varchar(8)", nullable: false),
                stored_sha256 = table.Column<string>(type: "char(64)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BackupChunk", x => x.chunk_key);
            });

        // One row per device, keyed by device_id alone. Every counter is bigint, and computed_at
        // is non-null, so no row can exist without that time.
        migrationBuilder.CreateTable(
            name: "BackupDeviceUsage",
            columns: table => new
            {
                device_id = table.Column<Guid>(type: "uuid", nullable: false),
                bytes_plain = table.Column<long>(type: "bigint", nullable: false),
                bytes_stored = table.Column<long>(type: "bigint", nullable: false),
                chunks = table.Column<long>(type: "bigint", nullable: false),
                computed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                deleted_files = table.Column<long>(type: "bigint", nullable: false),
                files = table.Column<long>(type: "bigint", nullable: false),
                revisions = table.Column<long>(type: "bigint", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BackupDeviceUsage", x => x.device_id);
            });

        // file_id is an identity column generated by default: PostgreSQL fills it from a sequence
        // when an insert omits it, but it also accepts an explicit value without advancing that
        // sequence. current_revision_id and deleted_at are the only nullable columns.
        migrationBuilder.CreateTable(
            name: "BackupFile",
            columns: table => new
            {
                file_id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                current_revision_id = table.Column<long>(type: "bigint", nullable: true),
                deleted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                device_id = table.Column<Guid>(type: "uuid", nullable: false),
                file_uid = table.Column<Guid>(type: "uuid", nullable: false),
                last_seq = table.Column<int>(type: "integer", nullable: false),
                path_enc = table.Column<byte[]>(type: "bytea", nullable: false),
                path_key = table.Column<string>(type: "char(64)", nullable: false),
                root_id = table.Column<Guid>(type: "uuid", nullable: false),
                updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BackupFile", x => x.file_id);
            });

        // Keyed by hold_id alone. kind and state are free text of up to 16 characters, and
        // decided_at stays NULL until it is set.
        migrationBuilder.CreateTable(
            name: "BackupHold",
            columns: table => new
            {
                hold_id = table.Column<Guid>(type: "uuid", nullable: false),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                decided_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                device_id = table.Column<Guid>(type: "uuid", nullable: false),
                kind = table.Column<string>(type: "varchar(16)", nullable: false),
                live_count = table.Column<int>(type: "integer", nullable: false),
                root_id = table.Column<Guid>(type: "uuid", nullable: false),
                state = table.Column<string>(type: "varchar(16)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BackupHold", x => x.hold_id);
            });

        // The (hold_id, file_id) key lets a file appear at most once in each hold, but in any
        // number of different holds.
        migrationBuilder.CreateTable(
            name: "BackupHoldItem",
            columns: table => new
            {
                hold_id = table.Column<Guid>(type: "uuid", nullable: false),
                file_id = table.Column<long>(type: "bigint", nullable: false),
                absent_since_ms = table.Column<long>(type: "bigint", nullable: false),
                held_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BackupHoldItem", x => new { x.hold_id, x.file_id });
            });

        // Keyed by (device_id, run_id). The millisecond columns are bigint because an integer caps
        // at 2,147,483,647 ms, about 24.8 days, which is too small for larger time values.
        migrationBuilder.CreateTable(
            name: "BackupReport",
            columns: table => new
            {
                device_id = table.Column<Guid>(type: "uuid", nullable: false),
                run_id = table.Column<Guid>(type: "uuid", nullable: false),
                bytes_sent = table.Column<long>(type: "bigint", nullable: false),
                ended_ms = table.Column<long>(type: "bigint", nullable: false),
                errors = table.Column<long>(type: "bigint", nullable: false),
                files_scanned = table.Column<long>(type: "bigint", nullable: false),
                files_uploaded = table.Column<long>(type: "bigint", nullable: false),
                hard_linked = table.Column<long>(type: "bigint", nullable: false),
                locked = table.Column<long>(type: "bigint", nullable: false),
                outcome = table.Column<string>(type: "varchar(16)", nullable: false),
                received_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                started_ms = table.Column<long>(type: "bigint", nullable: false),
                unreadable = table.Column<long>(type: "bigint", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BackupReport", x => new { x.device_id, x.run_id });
            });

        // revision_id is an identity column generated by default, like file_id. size is bigint,
        // while chunk_bytes and chunk_count are integer and so are capped at 2,147,483,647.
        migrationBuilder.CreateTable(
            name: "BackupRevision",
            columns: table => new
            {
                revision_id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                attrs = table.Column<int>(type: "integer", nullable: false),
                chunk_bytes = table.Column<int>(type: "integer", nullable: false),
                chunk_count = table.Column<int>(type: "integer", nullable: false),
                committed_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                ctime_ms = table.Column<long>(type: "bigint", nullable: false),
                device_id = table.Column<Guid>(type: "uuid", nullable: false),
                file_id = table.Column<long>(type: "bigint", nullable: false),
                file_sha256 = table.Column<string>(type: "char(64)", nullable: false),
                location = table.Column<string>(type: "varchar(8)", nullable: false),
                mtime_ms = table.Column<long>(type: "bigint", nullable: false),
                revision_uid = table.Column<Guid>(type: "uuid", nullable: false),
                seq = table.Column<int>(type: "integer", nullable: false),
                size = table.Column<long>(type: "bigint", nullable: false),
                upload_id = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BackupRevision", x => x.revision_id);
            });

        // The (revision_id, i) key allows one chunk row per position i within a revision. Nothing
        // here requires the positions to be contiguous or to match the revision's chunk_count.
        migrationBuilder.CreateTable(
            name: "BackupRevisionChunk",
            columns: table => new
            {
                revision_id = table.Column<long>(type: "bigint", nullable: false),
                i = table.Column<int>(type: "integer", nullable: false),
                chunk_key = table.Column<string>(type: "char(64)", nullable: false),
                len = table.Column<int>(type: "integer", nullable: false),
                sha256 = table.Column<string>(type: "char(64)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BackupRevisionChunk", x => new { x.revision_id, x.i });
            });

        // Keyed by (device_id, root_id), so the same root_id may repeat across devices.
        migrationBuilder.CreateTable(
            name: "BackupRoot",
            columns: table => new
            {
                device_id = table.Column<Guid>(type: "uuid", nullable: false),
                root_id = table.Column<Guid>(type: "uuid", nullable: false),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                generation = table.Column<long>(type: "bigint", nullable: false),
                kind = table.Column<string>(type: "varchar(16)", nullable: false),
                updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BackupRoot", x => new { x.device_id, x.root_id });
            });

        // upload_id has no value-generation annotation, so the database supplies no value and
        // every insert must provide one. file_id, revision_id and seq are nullable; every other
        // column is required.
        migrationBuilder.CreateTable(
            name: "BackupUpload",
            columns: table => new
            {
                upload_id = table.Column<Guid>(type: "uuid", nullable: false),
                attrs = table.Column<int>(type: "integer", nullable: false),
                chunk_bytes = table.Column<int>(type: "integer", nullable: false),
                chunk_count = table.Column<int>(type: "integer", nullable: false),
                created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                ctime_ms = table.Column<long>(type: "bigint", nullable: false),
                device_id = table.Column<Guid>(type: "uuid", nullable: false),
                expires_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                file_id = table.Column<long>(type: "bigint", nullable: true),
                file_sha256 = table.Column<string>(type: "char(64)", nullable: false),
                last_activity_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                mtime_ms = table.Column<long>(type: "bigint", nullable: false),
                path_enc = table.Column<byte[]>(type: "bytea", nullable: false),
                path_key = table.Column<string>(type: "char(64)", nullable: false),
                revision_id = table.Column<long>(type: "bigint", nullable: true),
                root_id = table.Column<Guid>(type: "uuid", nullable: false),
                seq = table.Column<int>(type: "integer", nullable: true),
                size = table.Column<long>(type: "bigint", nullable: false),
                state = table.Column<string>(type: "varchar(16)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BackupUpload", x => x.upload_id);
            });

        // Keyed by (upload_id, i), one row per position. received_at stays NULL until it is set,
        // independently of the needed flag.
        migrationBuilder.CreateTable(
            name: "BackupUploadChunk",
            columns: table => new
            {
                upload_id = table.Column<Guid>(type: "uuid", nullable: false),
                i = table.Column<int>(type: "integer", nullable: false),
                chunk_key = table.Column<string>(type: "char(64)", nullable: false),
                len = table.Column<int>(type: "integer", nullable: false),
                needed = table.Column<bool>(type: "boolean", nullable: false),
                received_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                sha256 = table.Column<string>(type: "char(64)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BackupUploadChunk", x => new { x.upload_id, x.i });
            });

        // Indexing created_at on its own lets time-range queries across all devices avoid a full
        // scan of the batch table.
        migrationBuilder.CreateIndex(
            name: "IX_BackupChangeBatch_created_at",
            table: "BackupChangeBatch",
            column: "created_at");

        // Column order matters here. The index serves filters on device_id, on device_id plus
        // root_id, and on both with a created_at range or ordering, but not on root_id alone.
        migrationBuilder.CreateIndex(
            name: "IX_BackupChangeBatch_device_id_root_id_created_at",
            table: "BackupChangeBatch",
            columns: new[] { "device_id", "root_id", "created_at" });

        // state is free text, so a filter must match the exact stored spelling to use this index.
        migrationBuilder.CreateIndex(
            name: "IX_BackupChunk_device_id_state",
            table: "BackupChunk",
            columns: new[] { "device_id", "state" });

        // This is a partial index holding only rows whose deleted_at is set. The planner uses it
        // only for queries whose condition implies deleted_at IS NOT NULL.
        migrationBuilder.CreateIndex(
            name: "IX_BackupFile_device_id_deleted_at",
            table: "BackupFile",
            columns: new[] { "device_id", "deleted_at" },
            filter: "deleted_at IS NOT NULL");

        // This unique index has no filter, so a row with deleted_at set still occupies its
        // (device_id, path_key). For example, while device D has a deleted row with path key P,
        // inserting another row for D and P fails with a unique violation.
        migrationBuilder.CreateIndex(
            name: "IX_BackupFile_device_id_path_key",
            table: "BackupFile",
            columns: new[] { "device_id", "path_key" },
            unique: true);

        // Serves scans of one device's files, optionally narrowed to one root, read in file_id
        // order.
        migrationBuilder.CreateIndex(
            name: "IX_BackupFile_device_id_root_id_file_id",
            table: "BackupFile",
            columns: new[] { "device_id", "root_id", "file_id" });

        // Makes file_uid unique across all devices, not just within one device.
        migrationBuilder.CreateIndex(
            name: "IX_BackupFile_file_uid",
            table: "BackupFile",
            column: "file_uid",
            unique: true);

        // Leading device_id means the index also serves queries on device_id alone.
        migrationBuilder.CreateIndex(
            name: "IX_BackupHold_device_id_state",
            table: "BackupHold",
            columns: new[] { "device_id", "state" });

        // Lets time-range queries over report arrival avoid scanning every report.
        migrationBuilder.CreateIndex(
            name: "IX_BackupReport_received_at",
            table: "BackupReport",
            column: "received_at");

        migrationBuilder.CreateIndex(
            name: "IX_BackupRevision_device_id",
            table: "BackupRevision",
            column: "device_id");

        // No two revisions of the same file may share a seq value. An insert that repeats a seq
        // for a file fails, whatever its other columns hold.
        migrationBuilder.CreateIndex(
            name: "IX_BackupRevision_file_id_seq",
            table: "BackupRevision",
            columns: new[] { "file_id", "seq" },
            unique: true);

        // Makes revision_uid unique across all devices, unlike seq, which is unique only within
        // one file.
        migrationBuilder.CreateIndex(
            name: "IX_BackupRevision_revision_uid",
            table: "BackupRevision",
            column: "revision_uid",
            unique: true);

        // This index is not unique: many revision chunk rows may name the same chunk_key, and it
        // finds all of them for a given key.
        migrationBuilder.CreateIndex(
            name: "IX_BackupRevisionChunk_chunk_key",
            table: "BackupRevisionChunk",
            column: "chunk_key");

        // A separate single-column index on device_id, although the unique index below also leads
        // with device_id but covers only open rows.
        migrationBuilder.CreateIndex(
            name: "IX_BackupUpload_device_id",
            table: "BackupUpload",
            column: "device_id");

        // Uniqueness applies only to rows where state = 'open': a device can have at most one open
        // upload per path_key, while any number of rows in other states may share it. For example,
        // with an open row for D and P, a second open insert fails; once the first row's state
        // changes, the insert succeeds. The match is case-sensitive, so 'Open' falls outside the
        // filter.
        migrationBuilder.CreateIndex(
            name: "IX_BackupUpload_device_id_path_key",
            table: "BackupUpload",
            columns: new[] { "device_id", "path_key" },
            unique: true,
            filter: "state = 'open'");

        // state leads the index, so a query for one state with an expires_at range or ordering can
        // use it.
        migrationBuilder.CreateIndex(
            name: "IX_BackupUpload_state_expires_at",
            table: "BackupUpload",
            columns: new[] { "state", "expires_at" });

        // Not unique: many upload chunk rows may name the same chunk_key, and this index finds all
        // of them for a given key.
        migrationBuilder.CreateIndex(
            name: "IX_BackupUploadChunk_chunk_key",
            table: "BackupUploadChunk",
            column: "chunk_key");
    }

    /// <summary>
    /// Reverses Up by dropping the twelve tables first, which removes their indexes with them, and
    /// then the seven BackupStore columns. No foreign keys link these tables, so the drop order
    /// among them has no effect. All rows in the tables and all values in the dropped columns are
    /// lost.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "BackupChangeBatch");

        migrationBuilder.DropTable(
            name: "BackupChunk");

        migrationBuilder.DropTable(
            name: "BackupDeviceUsage");

        migrationBuilder.DropTable(
            name: "BackupFile");

        migrationBuilder.DropTable(
            name: "BackupHold");

        migrationBuilder.DropTable(
            name: "BackupHoldItem");

        migrationBuilder.DropTable(
            name: "BackupReport");

        migrationBuilder.DropTable(
            name: "BackupRevision");

        migrationBuilder.DropTable(
            name: "BackupRevisionChunk");

        migrationBuilder.DropTable(
            name: "BackupRoot");

        migrationBuilder.DropTable(
            name: "BackupUpload");

        migrationBuilder.DropTable(
            name: "BackupUploadChunk");

        // Only the columns Up added are dropped; the BackupStore table and its other columns
        // remain.
        migrationBuilder.DropColumn(
            name: "key_id",
            table: "BackupStore");

        migrationBuilder.DropColumn(
            name: "retention_json",
            table: "BackupStore");

        migrationBuilder.DropColumn(
            name: "retention_last_result",
            table: "BackupStore");

        migrationBuilder.DropColumn(
            name: "retention_last_run_at",
            table: "BackupStore");

        migrationBuilder.DropColumn(
            name: "retention_pending_at",
            table: "BackupStore");

        migrationBuilder.DropColumn(
            name: "retention_pending_json",
            table: "BackupStore");

        migrationBuilder.DropColumn(
            name: "updated_at",
            table: "BackupStore");
    }
}
