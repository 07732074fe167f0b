using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Patch.Management.EFCore.Backup;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Backup;

public partial class BackupStoreV2 : Migration
{
    /// <summary>
    /// Reverts this migration's schema. Running it deletes every row in these tables and every
    /// value in the dropped BackupStore columns. Nothing is copied out first, so any data still
    /// needed must be exported before rolling back.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "BackupChangeBatch");

        migrationBuilder.DropTable(
            name: "BackupChunk");

        migrationBuilder.DropTable(
            name: "BackupDeviceUsage");

        migrationBuilder.DropTable(
            name: "BackupFile");

        migrationBuilder.DropTable(
            name: "BackupHold");

        migrationBuilder.DropTable(
            name: "BackupHoldItem");

        migrationBuilder.DropTable(
            name: "BackupReport");

        migrationBuilder.DropTable(
            name: "BackupRevision");

        migrationBuilder.DropTable(
            name: "BackupRevisionChunk");

        migrationBuilder.DropTable(
            name: "BackupRoot");

        migrationBuilder.DropTable(
            name: "BackupUpload");

        migrationBuilder.DropTable(
            name: "BackupUploadChunk");

        // Only columns are removed from BackupStore; the table itself and its other columns stay
        // in place.
        migrationBuilder.DropColumn(
            name: "key_id",
            table: "BackupStore");

        migrationBuilder.DropColumn(
            name: "retention_json",
            table: "BackupStore");

        migrationBuilder.DropColumn(
            name: "retention_last_result",
            table: "BackupStore");

        migrationBuilder.DropColumn(
            name: "retention_last_run_at",
            table: "BackupStore");

        migrationBuilder.DropColumn(
            name: "retention_pending_at",
            table: "BackupStore");

        migrationBuilder.DropColumn(
            name: "retention_pending_json",
            table: "BackupStore");

        migrationBuilder.DropColumn(
            name: "updated_at",
            table: "BackupStore");
    }
}
