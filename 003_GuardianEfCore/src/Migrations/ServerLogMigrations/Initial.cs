/*
 * Rolls back the server-log database schema by dropping its nine tables from the serverLog schema
 * in Down, eight log tables first and Clients last, with each step emitted by EF Core's migration
 * builder as a table drop.
 */
using Guardian.EfCore.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Guardian.EfCore.Migrations.ServerLogMigrations
{
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Every table lives in the serverLog schema, so each drop passes that schema along
            // with the table name.
            migrationBuilder.DropTable(
                name: "AuditLogs",
                schema: "serverLog");

            migrationBuilder.DropTable(
                name: "DevCtrlLogs",
                schema: "serverLog");

            migrationBuilder.DropTable(
                name: "EpfwLogs",
                schema: "serverLog");

            migrationBuilder.DropTable(
                name: "EventLogs",
                schema: "serverLog");

            migrationBuilder.DropTable(
                name: "HipsLogs",
                schema: "serverLog");

            migrationBuilder.DropTable(
                name: "UrlLogs",
                schema: "serverLog");

            migrationBuilder.DropTable(
                name: "VirusLogs",
                schema: "serverLog");

            migrationBuilder.DropTable(
                name: "WarnLogs",
                schema: "serverLog");

            // Clients is dropped after all the log tables, so any log table that references it is
            // already gone when it is removed.
            migrationBuilder.DropTable(
                name: "Clients",
                schema: "serverLog");
        }
    }
}
