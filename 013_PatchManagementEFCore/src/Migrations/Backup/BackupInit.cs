/*
 * Creates the PostgreSQL table BackupStore for BackupDbContext, holding a smallint id, a uuid
 * store_id and a created_at timestamp. Down drops the table again. BuildTargetModel records the
 * model as it stands after this migration, which EF Core tooling compares against when generating
 * the next migration.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using NpgsqlTypes;
using Patch.Management.EFCore.Backup;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Backup
{
    [DbContext(typeof(BackupDbContext))]
    [Migration("20261009135903_BackupInit")]
    public class BackupInit : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "BackupStore",
                columns: table => new
                {
                    id = table.Column<short>(type: "smallint", nullable: false),
                    store_id = table.Column<Guid>(type: "uuid", nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // The key is id alone, and no identity annotation is set on the column here,
                    // so the database does not generate id values.
                    table.PrimaryKey("PK_BackupStore", x => x.id);
                });
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also discards every stored row.
            migrationBuilder.DropTable(
                name: "BackupStore");
        }
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupStoreRecord", b =>
                {
                    b.Property<short>("id")
                        .HasColumnType("smallint");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<Guid>("store_id")
                        .HasColumnType("uuid");

                    b.HasKey("id");

                    // A null schema places the table in the connection's default schema.
                    b.ToTable("BackupStore", (string)null);
                });
        }
    }
}
