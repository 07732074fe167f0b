/*
 * Adds three nullable string columns, mirror_state, mirror_url and source, to the WuContent table,
 * and Down drops the same three. The lengths here match the target model built in the designer
 * partial, so any change to one must be mirrored in the other.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Patch.Management.EFCore.WindowsUpdate;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Wu
{
    public partial class WuContentMirror : Migration
    {
        #region Migration

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every new column is nullable with no default, so existing rows simply read NULL and
            // need no backfill.
            migrationBuilder.AddColumn<string>(
                name: "mirror_state",
                table: "WuContent",
                type: "character varying(16)",
                maxLength: 16,
                nullable: true);

            // The 2048 limit equals the existing url column's limit.
            migrationBuilder.AddColumn<string>(
                name: "mirror_url",
                table: "WuContent",
                type: "character varying(2048)",
                maxLength: 2048,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "source",
                table: "WuContent",
                type: "character varying(16)",
                maxLength: 16,
                nullable: true);
        }

        /// <summary>
        /// Dropping these columns discards whatever mirror data they hold, and running Up again
        /// brings back only empty columns.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "mirror_state",
                table: "WuContent");

            migrationBuilder.DropColumn(
                name: "mirror_url",
                table: "WuContent");

            migrationBuilder.DropColumn(
                name: "source",
                table: "WuContent");
        }

        #endregion
    }
}
