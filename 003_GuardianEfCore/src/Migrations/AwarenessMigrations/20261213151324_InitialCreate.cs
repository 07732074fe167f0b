using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Guardian.EfCore.Migrations.AwarenessMigrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "awareness");

            migrationBuilder.CreateTable(
                name: "AwarenessData",
                schema: "awareness",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    ExamineeName = table.Column<string>(type: "text", nullable: true),
                    ExamineeId = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    Passed = table.Column<bool>(type: "boolean", nullable: false),
                    Ratio = table.Column<string>(type: "text", nullable: true),
                    StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SignoffDate = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AwarenessData", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AwarenessExams",
                schema: "awareness",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SidNumber = table.Column<string>(type: "text", nullable: false),
                    Json = table.Column<string>(type: "text", nullable: false),
                    State = table.Column<int>(type: "integer", nullable: false),
                    CreatedUnixMs = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AwarenessExams", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "AwarenessState",
                schema: "awareness",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Data = table.Column<string>(type: "text", nullable: true),
                    CreatedUnixMs = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AwarenessState", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_AwarenessState_Name",
                schema: "awareness",
                table: "AwarenessState",
                column: "Name",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AwarenessData",
                schema: "awareness");

            migrationBuilder.DropTable(
                name: "AwarenessExams",
                schema: "awareness");

            migrationBuilder.DropTable(
                name: "AwarenessState",
                schema: "awareness");
        }
    }
}
