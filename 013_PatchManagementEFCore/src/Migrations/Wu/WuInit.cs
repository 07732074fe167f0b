using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Patch.Management.EFCore.WindowsUpdate;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Wu;

/// <summary>
/// The first migration of the Windows Update stream: the tables that <c>WuHostAssignment</c> finds
/// in place (policy, host inventory, content, transfer counters, download statistics), as its target
/// model describes them. <c>WuPolicySeq</c> and <c>WuContentMirror</c> add their columns later.
/// </summary>
[DbContext(typeof(WuDbContext))]
[Migration("20261001090000_WuInit")]
public class WuInit : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "WuContent",
            columns: table => new
            {
                sha256 = table.Column<string>(type: "character(64)", nullable: false),
                attempts = table.Column<int>(type: "integer", nullable: false),
                bytes_done = table.Column<long>(type: "bigint", nullable: false),
                checkpoint_build = table.Column<int>(type: "integer", nullable: true),
                checkpoint_ubr = table.Column<int>(type: "integer", nullable: true),
                completed_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                created_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                deadline_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                expedite = table.Column<bool>(type: "boolean", nullable: false),
                expedite_budget_mb = table.Column<long>(type: "bigint", nullable: true),
                file_name = table.Column<string>(type: "character varying(260)", maxLength: 260, nullable: false),
                file_order = table.Column<int>(type: "integer", nullable: false),
                full_restarts = table.Column<int>(type: "integer", nullable: false),
                interim = table.Column<bool>(type: "boolean", nullable: false),
                last_error = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                last_needed_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                line = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                next_attempt_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                no_resume = table.Column<bool>(type: "boolean", nullable: false),
                priority = table.Column<int>(type: "integer", nullable: false),
                priority_class = table.Column<short>(type: "smallint", nullable: false),
                release_ids = table.Column<string>(type: "jsonb", nullable: false),
                requalify = table.Column<bool>(type: "boolean", nullable: false),
                role = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                size_bytes = table.Column<long>(type: "bigint", nullable: false),
                state = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                transient_failures = table.Column<int>(type: "integer", nullable: false),
                updated_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                url = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: false),
                validator = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                validator_kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WuContent", x => x.sha256);
            });

        migrationBuilder.CreateTable(
            name: "WuDownloadStat",
            columns: table => new
            {
                day = table.Column<DateOnly>(type: "date", nullable: false),
                active_ms = table.Column<long>(type: "bigint", nullable: false),
                wan_bytes = table.Column<long>(type: "bigint", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WuDownloadStat", x => x.day);
            });

        migrationBuilder.CreateTable(
            name: "WuHostInventory",
            columns: table => new
            {
                hostname = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                capabilities = table.Column<string>(type: "text", nullable: true),
                hash = table.Column<string>(type: "character(64)", nullable: false),
                json = table.Column<string>(type: "jsonb", nullable: false),
                observed_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                protocol = table.Column<short>(type: "smallint", nullable: true),
                synced = table.Column<bool>(type: "boolean", nullable: false),
                updated_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                version = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WuHostInventory", x => x.hostname);
            });

        migrationBuilder.CreateTable(
            name: "WuPolicy",
            columns: table => new
            {
                id = table.Column<int>(type: "integer", nullable: false),
                cloud_offset_s = table.Column<int>(type: "integer", nullable: true),
                dormant_until = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                etag = table.Column<string>(type: "text", nullable: true),
                fetched_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                fingerprint_key = table.Column<byte[]>(type: "bytea", nullable: true),
                global_disabled = table.Column<bool>(type: "boolean", nullable: false),
                inventory_full_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                json = table.Column<string>(type: "jsonb", nullable: true),
                offset_measured_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                phases = table.Column<string>(type: "jsonb", nullable: true),
                server_instance_id = table.Column<Guid>(type: "uuid", nullable: true),
                site_ref = table.Column<string>(type: "text", nullable: true),
                wu_enabled = table.Column<bool>(type: "boolean", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WuPolicy", x => x.id);
            });

        migrationBuilder.CreateTable(
            name: "WuTransferCounter",
            columns: table => new
            {
                id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                bearer = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                bytes = table.Column<long>(type: "bigint", nullable: false),
                created_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                day = table.Column<DateOnly>(type: "date", nullable: false),
                dead_letter = table.Column<bool>(type: "boolean", nullable: false),
                direction = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                reject_reason = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                report_uid = table.Column<Guid>(type: "uuid", nullable: true),
                sealed_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                sha256 = table.Column<string>(type: "character(64)", nullable: false),
                synced = table.Column<bool>(type: "boolean", nullable: false),
                synced_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WuTransferCounter", x => x.id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_WuContent_state_priority_class",
            table: "WuContent",
            columns: new[] { "state", "priority_class" });

        migrationBuilder.CreateIndex(
            name: "IX_WuHostInventory_synced",
            table: "WuHostInventory",
            column: "synced");

        migrationBuilder.CreateIndex(
            name: "IX_WuTransferCounter_open_bucket",
            table: "WuTransferCounter",
            columns: new[] { "day", "sha256", "direction", "bearer" },
            unique: true,
            filter: "report_uid IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_WuTransferCounter_report_uid",
            table: "WuTransferCounter",
            column: "report_uid",
            unique: true,
            filter: "report_uid IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_WuTransferCounter_synced",
            table: "WuTransferCounter",
            column: "synced");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "WuContent");
        migrationBuilder.DropTable(name: "WuDownloadStat");
        migrationBuilder.DropTable(name: "WuHostInventory");
        migrationBuilder.DropTable(name: "WuPolicy");
        migrationBuilder.DropTable(name: "WuTransferCounter");
    }
}
