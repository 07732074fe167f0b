using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Patch.Management.EFCore.Backup;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Backup;

[DbContext(typeof(BackupDbContext))]
[Migration("20261214100000_BackupOperatorRestoreMode")]
public class BackupOperatorRestoreMode : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Wide enough for every mode: download | materialize | overwrite.
        migrationBuilder.AlterColumn<string>(
            name: "mode",
            table: "BackupOperatorRestore",
            type: "varchar(16)",
            nullable: false,
            oldClrType: typeof(string),
            oldType: "varchar(8)");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AlterColumn<string>(
            name: "mode",
            table: "BackupOperatorRestore",
            type: "varchar(8)",
            nullable: false,
            oldClrType: typeof(string),
            oldType: "varchar(16)");
    }
}
