using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Guardian.EfCore.Migrations.ServerSettingsMigrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "serverSettings");

            migrationBuilder.CreateTable(
                name: "Clients",
                schema: "serverSettings",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Hostname = table.Column<string>(type: "text", nullable: true),
                    NodeId = table.Column<string>(type: "text", nullable: true),
                    LastSyncDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Clients", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ServerActions",
                schema: "serverSettings",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Action = table.Column<int>(type: "integer", nullable: false),
                    Triggered = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServerActions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ServerSettings",
                schema: "serverSettings",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SendLogDataToApiIntervalSeconds = table.Column<int>(type: "integer", nullable: true, defaultValue: 600),
                    SendLogCollectorToApiIntervalSeconds = table.Column<int>(type: "integer", nullable: true, defaultValue: 604800),
                    SendClientInfoToApiIntervalSeconds = table.Column<int>(type: "integer", nullable: true, defaultValue: 86400),
                    DownloadEsetUpdatesSeconds = table.Column<int>(type: "integer", nullable: true, defaultValue: 86400),
                    NetworkScanIntervalSeconds = table.Column<int>(type: "integer", nullable: true, defaultValue: 1800),
                    DownloadLicenseIntervalSeconds = table.Column<int>(type: "integer", nullable: true, defaultValue: 86400),
                    UpdateSetting = table.Column<int>(type: "integer", nullable: false, defaultValue: 2),
                    SettingsSyncIntervalSeconds = table.Column<int>(type: "integer", nullable: true, defaultValue: 86400),
                    EsetXmlSettingsSyncIntervalSeconds = table.Column<int>(type: "integer", nullable: true, defaultValue: 86400),
                    CheckWeeklyUpdatesByDatabase = table.Column<int>(type: "integer", nullable: true, defaultValue: 14400),
                    CheckWeeklyUpdatesByApi = table.Column<int>(type: "integer", nullable: true, defaultValue: 86400),
                    SettingsGetIntervalSeconds = table.Column<int>(type: "integer", nullable: true, defaultValue: 720),
                    DownloadEsetPoliciesSeconds = table.Column<int>(type: "integer", nullable: true, defaultValue: 900),
                    SendEsetConfigurationSeconds = table.Column<int>(type: "integer", nullable: true, defaultValue: 1800),
                    HasNewMessages = table.Column<bool>(type: "boolean", nullable: true, defaultValue: false),
                    DailyMirrorVersion = table.Column<string>(type: "text", nullable: true, defaultValue: "v10"),
                    LogFilterRules = table.Column<string>(type: "text", nullable: true),
                    LogEventIds = table.Column<string>(type: "text", nullable: true),
                    EsetLogsFilter = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServerSettings", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ClientActions",
                schema: "serverSettings",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Action = table.Column<int>(type: "integer", nullable: false),
                    Triggered = table.Column<bool>(type: "boolean", nullable: false),
                    ClientId = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientActions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ClientActions_Clients_ClientId",
                        column: x => x.ClientId,
                        principalSchema: "serverSettings",
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ClientSettings",
                schema: "serverSettings",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SaveEsetLogsIntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    SendEsetLogsToServerIntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    SyncClientSettingsIntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    SendClientInfoToServerIntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    SyncClientEsetUpdatesIntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    SyncClientEsetLicensesIntervalSeconds = table.Column<int>(type: "integer", nullable: false),
                    SyncClientLogcollectorRequestSeconds = table.Column<int>(type: "integer", nullable: false),
                    SyncClientLogcollectorDataSeconds = table.Column<int>(type: "integer", nullable: false),
                    SyncClientApplicationLogs = table.Column<int>(type: "integer", nullable: false),
                    SyncClientEsetXml = table.Column<int>(type: "integer", nullable: false),
                    SyncClientEsetPolicies = table.Column<int>(type: "integer", nullable: false),
                    ClientLogcollectorDataAge = table.Column<int>(type: "integer", nullable: false),
                    UpdateSetting = table.Column<int>(type: "integer", nullable: false),
                    LogFilterRules = table.Column<string>(type: "text", nullable: true),
                    LogEventIds = table.Column<string>(type: "text", nullable: true),
                    EsetLogsFilter = table.Column<string>(type: "text", nullable: true),
                    ClientId = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientSettings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ClientSettings_Clients_ClientId",
                        column: x => x.ClientId,
                        principalSchema: "serverSettings",
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_ClientActions_ClientId",
                schema: "serverSettings",
                table: "ClientActions",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_ClientSettings_ClientId",
                schema: "serverSettings",
                table: "ClientSettings",
                column: "ClientId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ClientActions",
                schema: "serverSettings");

            migrationBuilder.DropTable(
                name: "ClientSettings",
                schema: "serverSettings");

            migrationBuilder.DropTable(
                name: "ServerActions",
                schema: "serverSettings");

            migrationBuilder.DropTable(
                name: "ServerSettings",
                schema: "serverSettings");

            migrationBuilder.DropTable(
                name: "Clients",
                schema: "serverSettings");
        }
    }
}
