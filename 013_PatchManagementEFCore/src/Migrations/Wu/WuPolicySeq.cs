/*
 * Adds a nullable bigint column, policy_seq, to the WuPolicy table of the WuDbContext schema, and
 * drops it again on rollback. Up and Down are the only methods that change the database.
 * BuildTargetModel only records how every entity looks once this migration is applied, so EF Core
 * can compare that model against the one built for the next migration. Because the column is
 * nullable and has no default, WuPolicy rows that already exist stay valid and read back as null.
 * Down discards any values held in the column.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Patch.Management.EFCore.WindowsUpdate;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Wu
{
    /// <summary>
    /// DbContext binds this migration to WuDbContext, so it is applied only to that context's
    /// database. EF Core applies a context's migrations in ascending order of their Migration id,
    /// so the id's leading digits fix where this step runs in that sequence.
    /// </summary>
    [DbContext(typeof(WuDbContext))]
    [Migration("20261001140608_WuPolicySeq")]
    public class WuPolicySeq : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default value, so the ALTER TABLE needs no backfill. Rows written
            // before the upgrade hold null here until something sets the value.
            migrationBuilder.AddColumn<long>(
                name: "policy_seq",
                table: "WuPolicy",
                type: "bigint",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoes Up exactly and touches no other WuPolicy column. Rolling back and then
            // forward again leaves policy_seq null on every row, because dropped values are not
            // kept anywhere.
            migrationBuilder.DropColumn(
                name: "policy_seq",
                table: "WuPolicy");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // 63 is PostgreSQL's identifier length limit. EF Core shortens longer table, key and
            // index names it builds so they still fit within it.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Sets identity columns to GENERATED BY DEFAULT rather than ALWAYS, so an insert may
            // still supply its own value for such a column.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // WuContent is keyed by its sha256 value, so two rows can never share the same digest.
            modelBuilder.Entity("Patch.Management.EFCore.WindowsUpdate.WuContent", b =>
                {
                    // A fixed character(64) column fits a SHA-256 digest written as 64 hex
                    // characters. Shorter strings would be space-padded by PostgreSQL.
                    b.Property<string>("sha256")
                        .HasColumnType("character(64)");

                    b.Property<int>("attempts")
                        .HasColumnType("integer");

                    b.Property<long>("bytes_done")
                        .HasColumnType("bigint");

                    b.Property<int?>("checkpoint_build")
                        .HasColumnType("integer");

                    b.Property<int?>("checkpoint_ubr")
                        .HasColumnType("integer");

                    b.Property<DateTimeOffset?>("completed_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTimeOffset>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTimeOffset?>("deadline_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("expedite")
                        .HasColumnType("boolean");

                    b.Property<long?>("expedite_budget_mb")
                        .HasColumnType("bigint");

                    // Required and limited to 260 characters, so an insert with a null or longer
                    // name fails at the database.
                    b.Property<string>("file_name")
                        .IsRequired()
                        .HasMaxLength(260)
                        .HasColumnType("character varying(260)");

                    b.Property<int>("file_order")
                        .HasColumnType("integer");

                    b.Property<int>("full_restarts")
                        .HasColumnType("integer");

                    b.Property<bool>("interim")
                        .HasColumnType("boolean");

                    b.Property<string>("last_error")
                        .HasMaxLength(512)
                        .HasColumnType("character varying(512)");

                    b.Property<DateTimeOffset?>("last_needed_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("line")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)");

                    b.Property<DateTimeOffset?>("next_attempt_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("no_resume")
                        .HasColumnType("boolean");

                    b.Property<int>("priority")
                        .HasColumnType("integer");

                    b.Property<short>("priority_class")
                        .HasColumnType("smallint");

                    // Stored as jsonb and required, so the value must be well-formed JSON. A null
                    // value is rejected.
                    b.Property<string>("release_ids")
                        .IsRequired()
                        .HasColumnType("jsonb");

                    b.Property<bool>("requalify")
                        .HasColumnType("boolean");

                    b.Property<string>("role")
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)");

                    b.Property<long>("size_bytes")
                        .HasColumnType("bigint");

                    // state is required and must fit in 24 characters.
                    b.Property<string>("state")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    b.Property<int>("transient_failures")
                        .HasColumnType("integer");

                    b.Property<DateTimeOffset>("updated_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("url")
                        .IsRequired()
                        .HasMaxLength(2048)
                        .HasColumnType("character varying(2048)");

                    b.Property<string>("validator")
                        .HasMaxLength(256)
                        .HasColumnType("character varying(256)");

                    b.Property<string>("validator_kind")
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

                    // This is the only key, and no generation is configured for it, so the caller
                    // must always supply the digest.
                    b.HasKey("sha256");

                    // The index leads with state, so it serves lookups by state, or by state and
                    // priority_class together. It does not help a filter on priority_class alone.
                    b.HasIndex("state", "priority_class");

                    // A null schema leaves the table in the connection's default schema.
                    b.ToTable("WuContent", (string)null);
                });

            // WuDownloadStat is keyed by day alone, so it holds at most one row per date, carrying
            // that date's byte and millisecond totals.
            modelBuilder.Entity("Patch.Management.EFCore.WindowsUpdate.WuDownloadStat", b =>
                {
                    b.Property<DateOnly>("day")
                        .HasColumnType("date");

                    b.Property<long>("active_ms")
                        .HasColumnType("bigint");

                    b.Property<long>("wan_bytes")
                        .HasColumnType("bigint");

                    b.HasKey("day");

                    b.ToTable("WuDownloadStat", (string)null);
                });

            // WuEvent is keyed by event_uid, which is a uuid with no generation configured, so the
            // writer supplies it. seq gives the rows a separate numeric order.
            modelBuilder.Entity("Patch.Management.EFCore.WindowsUpdate.WuEventRecord", b =>
                {
                    b.Property<Guid>("event_uid")
                        .HasColumnType("uuid");

                    b.Property<bool>("counts_attempt")
                        .HasColumnType("boolean");

                    b.Property<bool>("dead_letter")
                        .HasColumnType("boolean");

                    b.Property<string>("event_type")
                        .IsRequired()
                        .HasMaxLength(48)
                        .HasColumnType("character varying(48)");

                    b.Property<string>("hostname")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<string>("json")
                        .IsRequired()
                        .HasColumnType("jsonb");

                    b.Property<DateTimeOffset>("logged_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTimeOffset>("received_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("reject_reason")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)");

                    b.Property<long>("release_id")
                        .HasColumnType("bigint");

                    b.Property<string>("result")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)");


                    // seq is not the key, yet the database still fills it from an identity on
                    // insert.
                    b.Property<long>("seq")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("seq"));

                    b.Property<bool>("synced")
                        .HasColumnType("boolean");

                    b.Property<DateTimeOffset?>("synced_at")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("event_uid");

                    // The unique index ensures that no two events share a seq value, even though
                    // event_uid is the primary key.
                    b.HasIndex("seq")
                        .IsUnique();

                    // Supports lookups of events by hostname, or by hostname together with
                    // release_id.
                    b.HasIndex("hostname", "release_id");

                    // Suits queries that filter on synced and dead_letter and then read rows in
                    // seq order. Example: synced = false and dead_letter = false, ordered by seq.
                    b.HasIndex("synced", "dead_letter", "seq");

                    b.ToTable("WuEvent", (string)null);
                });

            // Keyed by hostname, so each host has one assignment row holding a single release_id.
            modelBuilder.Entity("Patch.Management.EFCore.WindowsUpdate.WuHostAssignment", b =>
                {
                    b.Property<string>("hostname")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<DateTimeOffset?>("deadline_basis_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTimeOffset?>("effective_deadline_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTimeOffset>("first_assigned_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<long>("release_id")
                        .HasColumnType("bigint");

                    b.Property<DateTimeOffset>("updated_at")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("hostname");

                    // An index on updated_at lets queries select assignments changed since a given
                    // time without scanning the table.
                    b.HasIndex("updated_at");

                    b.ToTable("WuHostAssignment", (string)null);
                });

            // Keyed by hostname, so each host keeps one inventory row that is overwritten rather
            // than appended.
            modelBuilder.Entity("Patch.Management.EFCore.WindowsUpdate.WuHostInventoryRecord", b =>
                {
                    b.Property<string>("hostname")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<string>("capabilities")
                        .HasColumnType("text");

                    // hash is required and stored as character(64), the same shape as the sha256
                    // columns.
                    b.Property<string>("hash")
                        .IsRequired()
                        .HasColumnType("character(64)");

                    b.Property<string>("json")
                        .IsRequired()
                        .HasColumnType("jsonb");

                    b.Property<DateTimeOffset>("observed_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<short?>("protocol")
                        .HasColumnType("smallint");

                    b.Property<bool>("synced")
                        .HasColumnType("boolean");

                    b.Property<DateTimeOffset>("updated_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("version")
                        .HasMaxLength(50)
                        .HasColumnType("character varying(50)");

                    b.HasKey("hostname");

                    // Indexes synced so rows not yet synced can be found without a full scan.
                    b.HasIndex("synced");

                    b.ToTable("WuHostInventory", (string)null);
                });

            // No identity is declared for id, unlike WuEvent.seq or WuTransferCounter.id, so every
            // insert must provide the id itself.
            modelBuilder.Entity("Patch.Management.EFCore.WindowsUpdate.WuPolicy", b =>
                {
                    b.Property<int>("id")
                        .HasColumnType("integer");

                    b.Property<int?>("cloud_offset_s")
                        .HasColumnType("integer");

                    b.Property<DateTimeOffset?>("dormant_until")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("etag")
                        .HasColumnType("text");

                    b.Property<DateTimeOffset?>("fetched_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<byte[]>("fingerprint_key")
                        .HasColumnType("bytea");

                    b.Property<bool>("global_disabled")
                        .HasColumnType("boolean");

                    b.Property<DateTimeOffset?>("inventory_full_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("json")
                        .HasColumnType("jsonb");

                    b.Property<DateTimeOffset?>("offset_measured_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("phases")
                        .HasColumnType("jsonb");

                    // This entry matches the column added by Up. Its type is long? so the model's
                    // nullability agrees with the database column.
                    b.Property<long?>("policy_seq")
                        .HasColumnType("bigint");

                    b.Property<Guid?>("server_instance_id")
                        .HasColumnType("uuid");

                    b.Property<string>("site_ref")
                        .HasColumnType("text");

                    b.Property<bool>("wu_enabled")
                        .HasColumnType("boolean");

                    b.HasKey("id");

                    b.ToTable("WuPolicy", (string)null);
                });

            // WuTransferCounter takes its key, id, from an identity column. Its other rows carry
            // byte counts per day, digest, direction and bearer.
            modelBuilder.Entity("Patch.Management.EFCore.WindowsUpdate.WuTransferCounter", b =>
                {
                    b.Property<long>("id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("id"));

                    b.Property<string>("bearer")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)");

                    b.Property<long>("bytes")
                        .HasColumnType("bigint");

                    b.Property<DateTimeOffset>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateOnly>("day")
                        .HasColumnType("date");

                    b.Property<bool>("dead_letter")
                        .HasColumnType("boolean");

                    b.Property<string>("direction")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

                    b.Property<string>("reject_reason")
                        .HasMaxLength(128)
                        .HasColumnType("character varying(128)");

                    b.Property<Guid?>("report_uid")
                        .HasColumnType("uuid");

                    b.Property<DateTimeOffset?>("sealed_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("sha256")
                        .IsRequired()
                        .HasColumnType("character(64)");

                    b.Property<bool>("synced")
                        .HasColumnType("boolean");

                    b.Property<DateTimeOffset?>("synced_at")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("id");

                    // Each non-null report_uid may appear at most once. The filter leaves null
                    // rows out of the index, so any number of rows can still have report_uid null.
                    b.HasIndex("report_uid")
                        .IsUnique()
                        .HasFilter("report_uid IS NOT NULL");

                    b.HasIndex("synced");

                    // While report_uid is null, only one row may exist per day, sha256, direction
                    // and bearer. Example: two null-report rows for the same four values make the
                    // second insert fail. Once the first row gets a report_uid, it leaves this
                    // index, and a new row with those values can be inserted.
                    b.HasIndex("day", "sha256", "direction", "bearer")
                        .IsUnique()
                        .HasDatabaseName("IX_WuTransferCounter_open_bucket")
                        .HasFilter("report_uid IS NULL");

                    // Maps to the WuTransferCounter table in the default schema.
                    b.ToTable("WuTransferCounter", (string)null);
                });
#pragma warning restore 612, 618

        }
    }
}
