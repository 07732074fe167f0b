/*
 * Adds the nullable bytea column owner_name_enc to BackupRoot on upgrade and removes it on
 * downgrade.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Backup;

public partial class BackupRootOwner : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows need no default value and read as null.
        migrationBuilder.AddColumn<byte[]>(
            name: "owner_name_enc",
            table: "BackupRoot",
            type: "bytea",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Any values stored in this column are lost.
        migrationBuilder.DropColumn(
            name: "owner_name_enc",
            table: "BackupRoot");
    }
}
