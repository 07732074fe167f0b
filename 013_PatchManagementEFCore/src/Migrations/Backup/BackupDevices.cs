/*
 * Creates the PostgreSQL table BackupDevice for BackupDbContext, along with its primary key and
 * three indexes, and removes the table again on rollback. BuildTargetModel records the model that
 * results once the migration is applied. That model also includes the BackupStore entity, which Up
 * never touches. The column names and types in Up match the snapshot one for one, so a change to
 * either one needs the same change in the other.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Patch.Management.EFCore.Backup;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Backup
{
    /// <summary>
    /// The DbContext attribute binds this migration to BackupDbContext, and EF Core sorts
    /// migrations by the Migration attribute's id string to decide the order in which they are
    /// applied.
    /// </summary>
    [DbContext(typeof(BackupDbContext))]
    [Migration("20261009161116_BackupDevices")]
    public class BackupDevices : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only approved_at, last_seen_at and revoked_at accept null. No column declares a
            // database default, so every insert has to supply device_id and the other required
            // values.
            migrationBuilder.CreateTable(
                name: "BackupDevice",
                columns: table => new
                {
                    device_id = table.Column<Guid>(type: "uuid", nullable: false),
                    status = table.Column<string>(type: "varchar(16)", nullable: false),
                    kx_pub = table.Column<byte[]>(type: "bytea", nullable: false),
                    key_thumbprint = table.Column<string>(type: "char(64)", nullable: false),
                    machine_fingerprint = table.Column<string>(type: "char(64)", nullable: false),
                    machine_uid = table.Column<Guid>(type: "uuid", nullable: false),
                    hostname = table.Column<string>(type: "varchar(63)", nullable: false),
                    agent_version = table.Column<string>(type: "varchar(64)", nullable: false),
                    enrolled_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    approved_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    last_seen_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    revoked_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // device_id is the only key, so a second row with the same device_id fails
                    // with a primary-key violation.
                    table.PrimaryKey("PK_BackupDevice", x => x.device_id);
                });

            // The index is unique, so inserting or updating a row to a key_thumbprint that another
            // row already holds fails with a unique-constraint violation.
            migrationBuilder.CreateIndex(
                name: "IX_BackupDevice_key_thumbprint",
                table: "BackupDevice",
                column: "key_thumbprint",
                unique: true);

            // This index is not unique, so several devices can share one machine_fingerprint
            // value; it speeds up lookups but does not block duplicates.
            migrationBuilder.CreateIndex(
                name: "IX_BackupDevice_machine_fingerprint",
                table: "BackupDevice",
                column: "machine_fingerprint");

            // This index is not unique and supports filtering rows by status.
            migrationBuilder.CreateIndex(
                name: "IX_BackupDevice_status",
                table: "BackupDevice",
                column: "status");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its primary key and its three indexes and deletes
            // every device row. BackupStore is left in place.
            migrationBuilder.DropTable(
                name: "BackupDevice");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // A MaxIdentifierLength of 63 matches PostgreSQL's identifier limit, and any generated
            // table, column or index name must fit within it.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // This sets identity-by-default as the model-wide Npgsql strategy. Neither key below
            // is marked here as value-generated.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // The property list is in alphabetical order rather than table order, but its types
            // and nullability must match the CreateTable call in Up.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupDeviceRecord", b =>
                {
                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<string>("agent_version")
                        .IsRequired()
                        .HasColumnType("varchar(64)");

                    b.Property<DateTime?>("approved_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTime>("enrolled_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("hostname")
                        .IsRequired()
                        .HasColumnType("varchar(63)");

                    b.Property<string>("key_thumbprint")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.Property<byte[]>("kx_pub")
                        .IsRequired()
                        .HasColumnType("bytea");

                    b.Property<DateTime?>("last_seen_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("machine_fingerprint")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.Property<Guid>("machine_uid")
                        .HasColumnType("uuid");

                    b.Property<DateTime?>("revoked_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("status")
                        .IsRequired()
                        .HasColumnType("varchar(16)");

                    b.HasKey("device_id");

                    // The unique index here mirrors IX_BackupDevice_key_thumbprint in Up; if it is
                    // dropped from only one side, the model and the database disagree.
                    b.HasIndex("key_thumbprint")
                        .IsUnique();

                    b.HasIndex("machine_fingerprint");

                    b.HasIndex("status");

                    b.ToTable("BackupDevice", (string)null);
                });

            // Up neither creates nor alters BackupStore, so the model only matches the database if
            // that table already exists when this migration runs.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupStoreRecord", b =>
                {
                    // The smallint id is the key and carries no generation setting in this
                    // snapshot, so its value is set explicitly.
                    b.Property<short>("id")
                        .HasColumnType("smallint");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<Guid>("store_id")
                        .HasColumnType("uuid");

                    b.HasKey("id");

                    b.ToTable("BackupStore", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
