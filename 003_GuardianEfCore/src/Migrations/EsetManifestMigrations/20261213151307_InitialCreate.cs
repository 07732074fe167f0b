using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Guardian.EfCore.Migrations.EsetManifestMigrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "esetManifest");

            migrationBuilder.CreateTable(
                name: "Files",
                schema: "esetManifest",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Files", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "EsetUpdates",
                schema: "esetManifest",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    version = table.Column<int>(type: "integer", nullable: false),
                    signature_date = table.Column<string>(type: "text", nullable: true),
                    filesId = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EsetUpdates", x => x.Id);
                    table.ForeignKey(
                        name: "FK_EsetUpdates_Files_filesId",
                        column: x => x.filesId,
                        principalSchema: "esetManifest",
                        principalTable: "Files",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateTable(
                name: "UpdateFile",
                schema: "esetManifest",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    filename = table.Column<string>(type: "text", nullable: true),
                    size = table.Column<int>(type: "integer", nullable: false),
                    crc32 = table.Column<long>(type: "bigint", nullable: false),
                    sha256 = table.Column<string>(type: "text", nullable: true),
                    FilesId = table.Column<long>(type: "bigint", nullable: true),
                    FilesId1 = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UpdateFile", x => x.Id);
                    table.ForeignKey(
                        name: "FK_UpdateFile_Files_FilesId",
                        column: x => x.FilesId,
                        principalSchema: "esetManifest",
                        principalTable: "Files",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_UpdateFile_Files_FilesId1",
                        column: x => x.FilesId1,
                        principalSchema: "esetManifest",
                        principalTable: "Files",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_EsetUpdates_filesId",
                schema: "esetManifest",
                table: "EsetUpdates",
                column: "filesId");

            migrationBuilder.CreateIndex(
                name: "IX_UpdateFile_FilesId",
                schema: "esetManifest",
                table: "UpdateFile",
                column: "FilesId");

            migrationBuilder.CreateIndex(
                name: "IX_UpdateFile_FilesId1",
                schema: "esetManifest",
                table: "UpdateFile",
                column: "FilesId1");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "EsetUpdates",
                schema: "esetManifest");

            migrationBuilder.DropTable(
                name: "UpdateFile",
                schema: "esetManifest");

            migrationBuilder.DropTable(
                name: "Files",
                schema: "esetManifest");
        }
    }
}
