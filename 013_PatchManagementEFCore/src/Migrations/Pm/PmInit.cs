using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Pm
{
    /// <inheritdoc />
    public partial class PmInit : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ClientDatas",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Hostname = table.Column<string>(type: "text", nullable: true),
                    Ip = table.Column<string>(type: "text", nullable: true),
                    ClientVersion = table.Column<string>(type: "text", nullable: true),
                    Os = table.Column<string>(type: "text", nullable: true),
                    OsVersion = table.Column<string>(type: "text", nullable: true),
                    Architecture = table.Column<string>(type: "text", nullable: true),
                    FirstSeenDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastSeenDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientDatas", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ClientHistories",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    hostname = table.Column<string>(type: "text", nullable: true),
                    packageid = table.Column<string>(type: "text", nullable: true),
                    packagename = table.Column<string>(type: "text", nullable: true),
                    result = table.Column<int>(type: "integer", nullable: false),
                    timestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    is_synced = table.Column<bool>(type: "boolean", nullable: false),
                    synced_date = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    reason = table.Column<string>(type: "text", nullable: true),
                    result_id = table.Column<Guid>(type: "uuid", nullable: true),
                    upload_given_up_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    upload_error = table.Column<string>(type: "text", nullable: true),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientHistories", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "Packages",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    package_id = table.Column<string>(type: "text", nullable: true),
                    name = table.Column<string>(type: "text", nullable: true),
                    version = table.Column<string>(type: "text", nullable: true),
                    archive_contents = table.Column<string>(type: "text", nullable: true),
                    package_type = table.Column<string>(type: "text", nullable: true),
                    install_steps = table.Column<string>(type: "text", nullable: true),
                    update_steps = table.Column<string>(type: "text", nullable: true),
                    remove_steps = table.Column<string>(type: "text", nullable: true),
                    details = table.Column<string>(type: "text", nullable: true),
                    download_url = table.Column<string>(type: "text", nullable: true),
                    download_urls = table.Column<string>(type: "text", nullable: true),
                    download_username = table.Column<string>(type: "text", nullable: true),
                    download_password = table.Column<string>(type: "text", nullable: true),
                    clients = table.Column<string>(type: "text", nullable: true),
                    origin = table.Column<string>(type: "text", nullable: true),
                    is_active = table.Column<bool>(type: "boolean", nullable: false),
                    time_stamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    is_deleted = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Packages", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SyncFilesJobsInterval = table.Column<int>(type: "integer", nullable: false, defaultValue: 14400),
                    SyncApiPackageInterval = table.Column<int>(type: "integer", nullable: false, defaultValue: 3600),
                    SyncCredentialsInterval = table.Column<int>(type: "integer", nullable: false, defaultValue: 1200),
                    SyncJsonManifestPackageInterval = table.Column<int>(type: "integer", nullable: false, defaultValue: 180),
                    PortITapiDomain = table.Column<string>(type: "text", nullable: true, defaultValue: ""),
                    SettingsGetInterval = table.Column<int>(type: "integer", nullable: false, defaultValue: 720),
                    SettingsSyncInterval = table.Column<int>(type: "integer", nullable: false, defaultValue: 86400),
                    SyncClientDataInterval = table.Column<int>(type: "integer", nullable: false, defaultValue: 604800)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_ClientHistories_identity",
                table: "ClientHistories",
                columns: new[] { "hostname", "packageid", "timestamp" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ClientHistories_is_synced",
                table: "ClientHistories",
                column: "is_synced");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ClientDatas");

            migrationBuilder.DropTable(
                name: "ClientHistories");

            migrationBuilder.DropTable(
                name: "Packages");

            migrationBuilder.DropTable(
                name: "Settings");
        }
    }
}
