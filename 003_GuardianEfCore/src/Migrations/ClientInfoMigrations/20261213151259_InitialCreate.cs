using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Guardian.EfCore.Migrations.ClientInfoMigrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "clientInfo");

            migrationBuilder.CreateTable(
                name: "ClientInfos",
                schema: "clientInfo",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Hostname = table.Column<string>(type: "text", nullable: true),
                    Vendor = table.Column<string>(type: "text", nullable: true),
                    MacAddresses = table.Column<string[]>(type: "text[]", nullable: true),
                    Ip = table.Column<string>(type: "text", nullable: true),
                    Pingable = table.Column<bool>(type: "boolean", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Trusted = table.Column<bool>(type: "boolean", nullable: false),
                    ReasonTrusted = table.Column<string>(type: "text", nullable: true),
                    Hidden = table.Column<bool>(type: "boolean", nullable: false),
                    Suppressed = table.Column<bool>(type: "boolean", nullable: false),
                    SuppressedDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Os = table.Column<string>(type: "text", nullable: true),
                    OsVersion = table.Column<string>(type: "text", nullable: true),
                    OsBuild = table.Column<string>(type: "text", nullable: true),
                    OsType = table.Column<string>(type: "text", nullable: true),
                    HardwareManufacturer = table.Column<string>(type: "text", nullable: true),
                    HardwareModel = table.Column<string>(type: "text", nullable: true),
                    EsetSigdate = table.Column<string>(type: "text", nullable: true),
                    EsetVersion = table.Column<string>(type: "text", nullable: true),
                    EsetActivated = table.Column<bool>(type: "boolean", nullable: false),
                    EsetProductVersion = table.Column<string>(type: "text", nullable: true),
                    EsetProduct = table.Column<string>(type: "text", nullable: true),
                    ClientVersion = table.Column<string>(type: "text", nullable: true),
                    LogcollectorFlags = table.Column<long>(type: "bigint", nullable: false),
                    LogcollectorDays = table.Column<int>(type: "integer", nullable: false),
                    LogcollectorLastGenerated = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LogcollectorLastSent = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LogcollectorTrigger = table.Column<bool>(type: "boolean", nullable: false),
                    FirstSeenDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastSeenDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Shutdown = table.Column<bool>(type: "boolean", nullable: false),
                    EsetRmmEnabled = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientInfos", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "DeviceInfos",
                schema: "clientInfo",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    Source = table.Column<string>(type: "text", nullable: true),
                    Hostname = table.Column<string>(type: "text", nullable: true),
                    Serial = table.Column<string>(type: "text", nullable: true),
                    Manufacturer = table.Column<string>(type: "text", nullable: true),
                    Model = table.Column<string>(type: "text", nullable: true),
                    ClassId = table.Column<string>(type: "text", nullable: true),
                    Version = table.Column<string>(type: "text", nullable: true),
                    MediaSize = table.Column<string>(type: "text", nullable: true),
                    FirstSeen = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastSeen = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastEventDetails = table.Column<string>(type: "text", nullable: true),
                    LastActionId = table.Column<string>(type: "text", nullable: true),
                    LastSeverity = table.Column<string>(type: "text", nullable: true),
                    LastUser = table.Column<string>(type: "text", nullable: true),
                    LastGroup = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceInfos", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ClientFacts",
                schema: "clientInfo",
                columns: table => new
                {
                    ClientInfoId = table.Column<string>(type: "text", nullable: false),
                    CollectedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Facts = table.Column<string>(type: "text", nullable: true),
                    LastScan = table.Column<string>(type: "text", nullable: true),
                    LastUpdate = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientFacts", x => x.ClientInfoId);
                    table.ForeignKey(
                        name: "FK_ClientFacts_ClientInfos_ClientInfoId",
                        column: x => x.ClientInfoId,
                        principalSchema: "clientInfo",
                        principalTable: "ClientInfos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ClientFacts",
                schema: "clientInfo");

            migrationBuilder.DropTable(
                name: "DeviceInfos",
                schema: "clientInfo");

            migrationBuilder.DropTable(
                name: "ClientInfos",
                schema: "clientInfo");
        }
    }
}
