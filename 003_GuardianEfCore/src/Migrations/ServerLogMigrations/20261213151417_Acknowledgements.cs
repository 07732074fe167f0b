using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Guardian.EfCore.Migrations.ServerLogMigrations
{
    /// <inheritdoc />
    public partial class Acknowledgements : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Acknowledgements",
                schema: "serverLog",
                columns: table => new
                {
                    AckId = table.Column<string>(type: "text", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Actor = table.Column<string>(type: "text", nullable: true),
                    Source = table.Column<string>(type: "text", nullable: true),
                    Comment = table.Column<string>(type: "text", nullable: true),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    LogCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Acknowledgements", x => x.AckId);
                });

            migrationBuilder.CreateTable(
                name: "AcknowledgementLogs",
                schema: "serverLog",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AckId = table.Column<string>(type: "text", nullable: false),
                    LogClass = table.Column<string>(type: "text", nullable: true),
                    Hostname = table.Column<string>(type: "text", nullable: true),
                    Time = table.Column<string>(type: "text", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Process = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AcknowledgementLogs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AcknowledgementLogs_Acknowledgements_AckId",
                        column: x => x.AckId,
                        principalSchema: "serverLog",
                        principalTable: "Acknowledgements",
                        principalColumn: "AckId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_AcknowledgementLogs_AckId",
                schema: "serverLog",
                table: "AcknowledgementLogs",
                column: "AckId");

            migrationBuilder.CreateIndex(
                name: "IX_AcknowledgementLogs_Time",
                schema: "serverLog",
                table: "AcknowledgementLogs",
                column: "Time");

            migrationBuilder.CreateIndex(
                name: "IX_Acknowledgements_CreatedAtUtc",
                schema: "serverLog",
                table: "Acknowledgements",
                column: "CreatedAtUtc");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AcknowledgementLogs",
                schema: "serverLog");

            migrationBuilder.DropTable(
                name: "Acknowledgements",
                schema: "serverLog");
        }
    }
}
