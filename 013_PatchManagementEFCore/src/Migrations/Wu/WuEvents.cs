/*
 * Adds the WuEvent table to the database and removes it on rollback. Up creates the table first
 * and then its three indexes, since the indexes need the table to exist. Down drops only the
 * table.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
#nullable disable
namespace Patch.Management.EFCore.Migrations.Wu;
/// <inheritdoc />
public partial class WuEvents : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // seq is an identity-by-default bigint, so PostgreSQL fills it on insert unless the insert
        // supplies a value. The primary key is event_uid, not seq.
        migrationBuilder.CreateTable(name: "WuEvent", columns: table => new
        {
            event_uid = table.Column<Guid>(type: "uuid", nullable: false), seq = table.Column<long>(type: "bigint", nullable: false).Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn), hostname = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false), release_id = table.Column<long>(type: "bigint", nullable: false), event_type = table.Column<string>(type: "character varying(48)", maxLength: 48, nullable: false), result = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false), counts_attempt = table.Column<bool>(type: "boolean", nullable: false), logged_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false), json = table.Column<string>(type: "jsonb", nullable: false), received_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false), synced = table.Column<bool>(type: "boolean", nullable: false), synced_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true), dead_letter = table.Column<bool>(type: "boolean", nullable: false), reject_reason = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true)
        }, constraints: table =>
        {
            // event_uid has no value generation, so each insert must supply its own uuid.
            table.PrimaryKey("PK_WuEvent", x => x.event_uid);
        });

        migrationBuilder.CreateIndex(
            name: "IX_WuEvent_hostname_release_id",
            table: "WuEvent",
            columns: ["hostname", "release_id"]);

        // Because this index is unique, no two events can share a seq, even when a seq value is
        // given explicitly.
        migrationBuilder.CreateIndex(
            name: "IX_WuEvent_seq",
            table: "WuEvent",
            column: "seq",
            unique: true);

        // With the columns in this order, a query that filters on synced and dead_letter can read
        // the matching rows in seq order from the index.
        migrationBuilder.CreateIndex(
            name: "IX_WuEvent_synced_dead_letter_seq",
            table: "WuEvent",
            columns: ["synced", "dead_letter", "seq"]);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its indexes and every stored event.
        migrationBuilder.DropTable(
            name: "WuEvent");
    }
}
