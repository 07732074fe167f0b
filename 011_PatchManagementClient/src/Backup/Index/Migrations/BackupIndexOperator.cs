/*
 * Adds operator restore tracking to the backup index schema and brings it to the model described
 * in the companion designer file. Up adds four nullable columns to the restores table, then
 * creates the notices and operator_restores tables and their indexes. Down reverses these steps,
 * dropping the new tables first. The tables are linked only through text operator_restore_id
 * columns, which are indexed but carry no foreign key, so the database does not check that a
 * referenced operator restore exists.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // EF Core migrations use rectangular arrays in the generated code

namespace Patch.Management.Client.Backup.Index.Migrations;

/// <summary>Operator restore tables, restore service fields, indexes.</summary>
public partial class BackupIndexOperator : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each new restores column is nullable, so rows written before this migration stay valid
        // with NULL and need no default value.
        migrationBuilder.AddColumn<string>(
            name: "conflict_name",
            table: "restores",
            type: "TEXT",
            maxLength: 260,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "final_name",
            table: "restores",
            type: "TEXT",
            maxLength: 260,
            nullable: true);

        // Allows up to 36 characters, the same as operator_restores.restore_id, which it is
        // matched against through the index created below.
        migrationBuilder.AddColumn<string>(
            name: "operator_restore_id",
            table: "restores",
            type: "TEXT",
            maxLength: 36,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "target_path",
            table: "restores",
            type: "TEXT",
            maxLength: 4096,
            nullable: true);

        // notice_id is the only key; state and the millisecond timestamp columns carry no check
        // constraints.
        migrationBuilder.CreateTable(
            name: "notices",
            columns: table => new
            {
                notice_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                operator_restore_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                owner_sid = table.Column<string>(type: "TEXT", maxLength: 184, nullable: true),
                state = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                created_ms = table.Column<long>(type: "INTEGER", nullable: false),
                updated_ms = table.Column<long>(type: "INTEGER", nullable: false),
                read_ms = table.Column<long>(type: "INTEGER", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_notices", x => x.notice_id));

        migrationBuilder.CreateTable(
            name: "operator_restores",
            columns: table => new
            {
                restore_id = table.Column<string>(type: "TEXT", maxLength: 36, nullable: false),
                state = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                reason = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                operator_name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                requested_ms = table.Column<long>(type: "INTEGER", nullable: false),
                mode = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                reported_state = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                created_ms = table.Column<long>(type: "INTEGER", nullable: false),
                updated_ms = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_operator_restores", x => x.restore_id));

        migrationBuilder.CreateIndex(
            name: "IX_restores_operator_restore_id",
            table: "restores",
            column: "operator_restore_id");

        // The unique pair limits each owner to one notice per operator restore, while lookups by
        // owner alone use the next index.
        migrationBuilder.CreateIndex(
            name: "IX_notices_operator_restore_id_owner_sid",
            table: "notices",
            columns: new[] { "operator_restore_id", "owner_sid" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_notices_owner_sid",
            table: "notices",
            column: "owner_sid");

        // Indexed on state alone, so rows in a given state can be found without scanning the
        // table.
        migrationBuilder.CreateIndex(
            name: "IX_operator_restores_state",
            table: "operator_restores",
            column: "state");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The two new tables are dropped first; nothing else in this migration depends on them,
        // which leaves only the restores changes to undo.
        migrationBuilder.DropTable(name: "notices");

        migrationBuilder.DropTable(name: "operator_restores");

        // This index covers operator_restore_id, so it is removed before that column is dropped
        // below; an index that still names a column can make dropping that column fail.
        migrationBuilder.DropIndex(
            name: "IX_restores_operator_restore_id",
            table: "restores");

        migrationBuilder.DropColumn(
            name: "conflict_name",
            table: "restores");

        migrationBuilder.DropColumn(
            name: "final_name",
            table: "restores");

        migrationBuilder.DropColumn(
            name: "operator_restore_id",
            table: "restores");

        migrationBuilder.DropColumn(
            name: "target_path",
            table: "restores");
    }
}
