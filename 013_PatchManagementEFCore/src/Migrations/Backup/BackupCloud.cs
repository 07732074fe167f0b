/*
 * Adds cloud replication bookkeeping to the backup schema. Up adds nullable cloud columns to
 * BackupRevision, BackupFile and BackupChunk, creates the BackupCloudState and BackupRosterEntry
 * tables, and adds two indexes; one of them is partial and covers only revisions whose cloud_state
 * is still NULL. Down undoes these steps in a set order: the new tables, then the partial index,
 * then the added columns, which discards whatever data those columns held. BuildTargetModel
 * records the whole BackupDbContext model as EF Core sees it once Up has run, including entities
 * this migration does not touch, so its cloud entries must stay in step with Up. Column types are
 * PostgreSQL types supplied through the Npgsql provider.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Patch.Management.EFCore.Backup;

#nullable disable

namespace Patch.Management.EFCore.Migrations.Backup
{
    /// <summary>
    /// The DbContext attribute binds this migration to BackupDbContext, so it runs only in that
    /// context's migration set. The Migration attribute's id fixes its place in the ordered
    /// history, and EF Core writes that id to its history table once Up succeeds.
    /// </summary>
    [DbContext(typeof(BackupDbContext))]
    [Migration("20261009205013_BackupCloud")]
    public class BackupCloud : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column added in Up is nullable, so PostgreSQL gives existing BackupRevision,
            // BackupFile and BackupChunk rows NULL and no default value is needed. Making any of
            // these columns non-nullable later would need a default or a backfill for those rows.
            migrationBuilder.AddColumn<DateTime>(
                name: "cloud_at",
                table: "BackupRevision",
                type: "timestamp with time zone",
                nullable: true);

            // bytea stores the manifest as raw bytes, and its column type sets no length limit. EF
            // Core maps it to and from byte[].
            migrationBuilder.AddColumn<byte[]>(
                name: "cloud_manifest",
                table: "BackupRevision",
                type: "bytea",
                nullable: true);

            // varchar(12) makes PostgreSQL reject a longer state with an error rather than
            // truncate it. NULL in this column is exactly what IX_BackupRevision_cloud_pending
            // filters on, so every existing revision starts out inside that partial index.
            migrationBuilder.AddColumn<string>(
                name: "cloud_state",
                table: "BackupRevision",
                type: "varchar(12)",
                nullable: true);

            // Sits beside BackupFile's existing deleted_at column. Files the cloud side never
            // marks keep NULL here.
            migrationBuilder.AddColumn<DateTime>(
                name: "cloud_deleted_at",
                table: "BackupFile",
                type: "timestamp with time zone",
                nullable: true);

            // char(64) is fixed width: PostgreSQL pads a shorter value with trailing spaces and
            // rejects a longer one. The width matches the existing chunk_key and stored_sha256
            // columns of BackupChunk.
            migrationBuilder.AddColumn<string>(
                name: "cloud_sha256",
                table: "BackupChunk",
                type: "char(64)",
                nullable: true);

            // The key column id is a smallint with no identity annotation, so the database never
            // assigns it and each insert must supply it. Apart from id and the two budget byte
            // counters, every column is nullable, so a row can exist with only those three values
            // set. The counters are non-null bigint, so they always hold a number.
            migrationBuilder.CreateTable(
                name: "BackupCloudState",
                columns: table => new
                {
                    id = table.Column<short>(type: "smallint", nullable: false),
                    bound_store_id = table.Column<Guid>(type: "uuid", nullable: true),
                    bound_key_id = table.Column<string>(type: "char(16)", nullable: true),
                    bound_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    policy_json = table.Column<string>(type: "varchar(2048)", nullable: true),
                    policy_etag = table.Column<string>(type: "varchar(256)", nullable: true),
                    policy_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    state = table.Column<string>(type: "varchar(24)", nullable: true),
                    state_reason = table.Column<string>(type: "varchar(64)", nullable: true),
                    state_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    status_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    budget_day = table.Column<string>(type: "varchar(10)", nullable: true),
                    budget_day_bytes = table.Column<long>(type: "bigint", nullable: false),
                    budget_month = table.Column<string>(type: "varchar(7)", nullable: true),
                    budget_month_bytes = table.Column<long>(type: "bigint", nullable: false),
                    escrow_key_id = table.Column<string>(type: "char(16)", nullable: true),
                    escrow_code_fp = table.Column<string>(type: "char(16)", nullable: true),
                    escrow_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    roster_sha256 = table.Column<string>(type: "char(64)", nullable: true),
                    roster_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    last_replicated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    catalog_sync_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    recovery_id = table.Column<Guid>(type: "uuid", nullable: true),
                    recovery_store_id = table.Column<Guid>(type: "uuid", nullable: true),
                    recovery_expires_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    recovery_checked_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    rehydrate_recovery_id = table.Column<Guid>(type: "uuid", nullable: true),
                    rehydrate_cursor = table.Column<string>(type: "varchar(64)", nullable: true),
                    rehydrate_state = table.Column<string>(type: "varchar(16)", nullable: true),
                    rehydrate_error = table.Column<string>(type: "varchar(64)", nullable: true),
                    rehydrate_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    updated_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is the table's only constraint. No foreign keys exist, so
                    // bound_store_id, recovery_store_id, recovery_id and the other uuid columns
                    // are not checked against any other table.
                    table.PrimaryKey("PK_BackupCloudState", x => x.id);
                });

            // Keyed by device_id alone, so a device has at most one roster entry, and inserting a
            // second one for the same device violates PK_BackupRosterEntry. machine_fingerprint
            // and adopt_until are required; adopted_at can stay NULL. No foreign key ties
            // device_id to BackupDevice.
            migrationBuilder.CreateTable(
                name: "BackupRosterEntry",
                columns: table => new
                {
                    device_id = table.Column<Guid>(type: "uuid", nullable: false),
                    machine_fingerprint = table.Column<string>(type: "char(64)", nullable: false),
                    adopt_until = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    adopted_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BackupRosterEntry", x => x.device_id);
                });

            // Partial index over (device_id, revision_id) that holds only rows whose cloud_state
            // IS NULL. A query for one device's unprocessed revisions in revision order therefore
            // reads just those entries. Once cloud_state gets any non-NULL value, the row leaves
            // the index. PostgreSQL only picks a partial index when the query's WHERE clause
            // implies cloud_state IS NULL.
            migrationBuilder.CreateIndex(
                name: "IX_BackupRevision_cloud_pending",
                table: "BackupRevision",
                columns: new[] { "device_id", "revision_id" },
                filter: "cloud_state IS NULL");

            // Not unique, because several roster entries may share a fingerprint. It serves
            // lookups by fingerprint, like the non-unique machine_fingerprint index on
            // BackupDevice.
            migrationBuilder.CreateIndex(
                name: "IX_BackupRosterEntry_machine_fingerprint",
                table: "BackupRosterEntry",
                column: "machine_fingerprint");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No foreign keys link the two new tables to the altered ones, so dropping them first
            // is not forced by dependencies. All cloud state and roster rows are lost here.
            migrationBuilder.DropTable(
                name: "BackupCloudState");

            migrationBuilder.DropTable(
                name: "BackupRosterEntry");

            // The partial index goes before cloud_state, the column its filter names. Dropping
            // that column first can make PostgreSQL remove the index along with it, after which
            // this DropIndex would fail on a missing index.
            migrationBuilder.DropIndex(
                name: "IX_BackupRevision_cloud_pending",
                table: "BackupRevision");

            // These drops permanently discard the cloud timestamps, manifests, states, deletion
            // marks and hashes recorded since Up ran. Reapplying Up brings the columns back empty,
            // as NULL.
            migrationBuilder.DropColumn(
                name: "cloud_at",
                table: "BackupRevision");

            migrationBuilder.DropColumn(
                name: "cloud_manifest",
                table: "BackupRevision");

            migrationBuilder.DropColumn(
                name: "cloud_state",
                table: "BackupRevision");

            migrationBuilder.DropColumn(
                name: "cloud_deleted_at",
                table: "BackupFile");

            migrationBuilder.DropColumn(
                name: "cloud_sha256",
                table: "BackupChunk");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // These annotations describe the model and do not change the database. 63 is
            // PostgreSQL's identifier length limit, which EF Core uses to cap the key and index
            // names it builds.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Makes identity-by-default the model's value generation strategy. Only file_id and
            // revision_id below also carry ValueGeneratedOnAdd with an explicit identity call.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Each Entity block names its entity by CLR type string and lists properties, keys,
            // indexes and table. ToTable with a null schema places the table in the default
            // schema.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupChangeBatchRecord", b =>
                {
                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<Guid>("batch_id")
                        .HasColumnType("uuid");

                    b.Property<int>("acked")
                        .HasColumnType("integer");

                    b.Property<int>("applied")
                        .HasColumnType("integer");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<long>("generation")
                        .HasColumnType("bigint");

                    b.Property<Guid?>("hold_id")
                        .HasColumnType("uuid");

                    b.Property<Guid>("root_id")
                        .HasColumnType("uuid");

                    // Composite key, so a batch_id only has to be unique within its device.
                    b.HasKey("device_id", "batch_id");

                    b.HasIndex("created_at");

                    // Column order puts the equality filters (device_id, root_id) ahead of
                    // created_at, so this index suits per-root range or ordering on creation time.
                    b.HasIndex("device_id", "root_id", "created_at");

                    b.ToTable("BackupChangeBatch", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupChunkRecord", b =>
                {
                    b.Property<string>("chunk_key")
                        .HasColumnType("char(64)");

                    // No IsRequired on cloud_sha256, matching the nullable column Up adds, whereas
                    // stored_sha256 below is required.
                    b.Property<string>("cloud_sha256")
                        .HasColumnType("char(64)");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<DateTime?>("orphaned_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("size_plain")
                        .HasColumnType("integer");

                    b.Property<int>("size_stored")
                        .HasColumnType("integer");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasColumnType("varchar(8)");

                    b.Property<string>("stored_sha256")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.HasKey("chunk_key");

                    b.HasIndex("device_id", "state");

                    b.ToTable("BackupChunk", (string)null);
                });

            // Mirrors the BackupCloudState table from Up column for column. Nullable CLR types
            // such as DateTime? and Guid? correspond to its nullable columns, while id and the
            // budget byte counters are non-nullable.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupCloudStateRecord", b =>
                {
                    b.Property<short>("id")
                        .HasColumnType("smallint");

                    b.Property<DateTime?>("bound_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("bound_key_id")
                        .HasColumnType("char(16)");

                    b.Property<Guid?>("bound_store_id")
                        .HasColumnType("uuid");

                    b.Property<string>("budget_day")
                        .HasColumnType("varchar(10)");

                    // A non-nullable long, so EF Core writes 0 when the property is left at its
                    // default on insert.
                    b.Property<long>("budget_day_bytes")
                        .HasColumnType("bigint");

                    b.Property<string>("budget_month")
                        .HasColumnType("varchar(7)");

                    b.Property<long>("budget_month_bytes")
                        .HasColumnType("bigint");

                    b.Property<DateTime?>("catalog_sync_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTime?>("escrow_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("escrow_code_fp")
                        .HasColumnType("char(16)");

                    b.Property<string>("escrow_key_id")
                        .HasColumnType("char(16)");

                    b.Property<DateTime?>("last_replicated_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTime?>("policy_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("policy_etag")
                        .HasColumnType("varchar(256)");

                    b.Property<string>("policy_json")
                        .HasColumnType("varchar(2048)");

                    b.Property<DateTime?>("recovery_checked_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTime?>("recovery_expires_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<Guid?>("recovery_id")
                        .HasColumnType("uuid");

                    b.Property<Guid?>("recovery_store_id")
                        .HasColumnType("uuid");

                    b.Property<DateTime?>("rehydrate_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("rehydrate_cursor")
                        .HasColumnType("varchar(64)");

                    b.Property<string>("rehydrate_error")
                        .HasColumnType("varchar(64)");

                    b.Property<Guid?>("rehydrate_recovery_id")
                        .HasColumnType("uuid");

                    b.Property<string>("rehydrate_state")
                        .HasColumnType("varchar(16)");

                    b.Property<DateTime?>("roster_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("roster_sha256")
                        .HasColumnType("char(64)");

                    b.Property<string>("state")
                        .HasColumnType("varchar(24)");

                    b.Property<DateTime?>("state_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("state_reason")
                        .HasColumnType("varchar(64)");

                    b.Property<DateTime?>("status_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTime?>("updated_at")
                        .HasColumnType("timestamp with time zone");

                    // The key has no ValueGeneratedOnAdd or identity call, unlike file_id and
                    // revision_id, so the application must choose the id value.
                    b.HasKey("id");

                    b.ToTable("BackupCloudState", (string)null);
                });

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

                    // Unique: two devices can never share a key_thumbprint, whereas
                    // machine_fingerprint is indexed without uniqueness.
                    b.HasIndex("key_thumbprint")
                        .IsUnique();

                    b.HasIndex("machine_fingerprint");

                    b.HasIndex("status");

                    b.ToTable("BackupDevice", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupDeviceUsageRecord", b =>
                {
                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<long>("bytes_plain")
                        .HasColumnType("bigint");

                    b.Property<long>("bytes_stored")
                        .HasColumnType("bigint");

                    b.Property<long>("chunks")
                        .HasColumnType("bigint");

                    b.Property<DateTime>("computed_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<long>("deleted_files")
                        .HasColumnType("bigint");

                    b.Property<long>("files")
                        .HasColumnType("bigint");

                    b.Property<long>("revisions")
                        .HasColumnType("bigint");

                    b.HasKey("device_id");

                    b.ToTable("BackupDeviceUsage", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupFileRecord", b =>
                {
                    b.Property<long>("file_id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    // Together with ValueGeneratedOnAdd, this makes PostgreSQL fill file_id from
                    // an identity sequence when an insert omits it. A by-default identity still
                    // accepts explicit values, and such values do not advance the sequence, so a
                    // later default can collide with them.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("file_id"));

                    // Matches the cloud_deleted_at column added in Up.
                    b.Property<DateTime?>("cloud_deleted_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<long?>("current_revision_id")
                        .HasColumnType("bigint");

                    b.Property<DateTime?>("deleted_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<Guid>("file_uid")
                        .HasColumnType("uuid");

                    b.Property<int>("last_seq")
                        .HasColumnType("integer");

                    b.Property<byte[]>("path_enc")
                        .IsRequired()
                        .HasColumnType("bytea");

                    b.Property<string>("path_key")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.Property<Guid>("root_id")
                        .HasColumnType("uuid");

                    b.Property<DateTime>("updated_at")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("file_id");

                    b.HasIndex("file_uid")
                        .IsUnique();

                    // The filter keeps only rows with deleted_at set, so live files add nothing to
                    // this per-device index.
                    b.HasIndex("device_id", "deleted_at")
                        .HasFilter("deleted_at IS NOT NULL");

                    // Unfiltered unique index: a path_key appears once per device across live and
                    // deleted files alike.
                    b.HasIndex("device_id", "path_key")
                        .IsUnique();

                    b.HasIndex("device_id", "root_id", "file_id");

                    b.ToTable("BackupFile", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupHoldItemRecord", b =>
                {
                    b.Property<Guid>("hold_id")
                        .HasColumnType("uuid");

                    b.Property<long>("file_id")
                        .HasColumnType("bigint");

                    b.Property<long>("absent_since_ms")
                        .HasColumnType("bigint");

                    b.Property<DateTime>("held_at")
                        .HasColumnType("timestamp with time zone");

                    // Composite key: a file can appear at most once in a given hold.
                    b.HasKey("hold_id", "file_id");

                    b.ToTable("BackupHoldItem", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupHoldRecord", b =>
                {
                    b.Property<Guid>("hold_id")
                        .HasColumnType("uuid");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTime?>("decided_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<string>("kind")
                        .IsRequired()
                        .HasColumnType("varchar(16)");

                    b.Property<int>("live_count")
                        .HasColumnType("integer");

                    b.Property<Guid>("root_id")
                        .HasColumnType("uuid");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasColumnType("varchar(16)");

                    b.HasKey("hold_id");

                    b.HasIndex("device_id", "state");

                    b.ToTable("BackupHold", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupReportRecord", b =>
                {
                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<Guid>("run_id")
                        .HasColumnType("uuid");

                    b.Property<long>("bytes_sent")
                        .HasColumnType("bigint");

                    b.Property<long>("ended_ms")
                        .HasColumnType("bigint");

                    b.Property<long>("errors")
                        .HasColumnType("bigint");

                    b.Property<long>("files_scanned")
                        .HasColumnType("bigint");

                    b.Property<long>("files_uploaded")
                        .HasColumnType("bigint");

                    b.Property<long>("hard_linked")
                        .HasColumnType("bigint");

                    b.Property<long>("locked")
                        .HasColumnType("bigint");

                    b.Property<string>("outcome")
                        .IsRequired()
                        .HasColumnType("varchar(16)");

                    b.Property<DateTime>("received_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<long>("started_ms")
                        .HasColumnType("bigint");

                    b.Property<long>("unreadable")
                        .HasColumnType("bigint");

                    // A run_id only has to be unique within its device.
                    b.HasKey("device_id", "run_id");

                    b.HasIndex("received_at");

                    b.ToTable("BackupReport", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupRevisionChunkRecord", b =>
                {
                    b.Property<long>("revision_id")
                        .HasColumnType("bigint");

                    b.Property<int>("i")
                        .HasColumnType("integer");

                    b.Property<string>("chunk_key")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.Property<int>("len")
                        .HasColumnType("integer");

                    b.Property<string>("sha256")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    // (revision_id, i) keys each chunk position, so a revision's chunks are
                    // ordered by i and one position cannot hold two chunks. The chunk_key index
                    // finds every revision that references a given chunk.
                    b.HasKey("revision_id", "i");

                    b.HasIndex("chunk_key");

                    b.ToTable("BackupRevisionChunk", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupRevisionRecord", b =>
                {
                    b.Property<long>("revision_id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("revision_id"));

                    b.Property<int>("attrs")
                        .HasColumnType("integer");

                    b.Property<int>("chunk_bytes")
                        .HasColumnType("integer");

                    b.Property<int>("chunk_count")
                        .HasColumnType("integer");

                    // cloud_at, cloud_manifest and cloud_state match the nullable columns Up adds
                    // to BackupRevision.
                    b.Property<DateTime?>("cloud_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<byte[]>("cloud_manifest")
                        .HasColumnType("bytea");

                    b.Property<string>("cloud_state")
                        .HasColumnType("varchar(12)");

                    b.Property<DateTime>("committed_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<long>("ctime_ms")
                        .HasColumnType("bigint");

                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<long>("file_id")
                        .HasColumnType("bigint");

                    b.Property<string>("file_sha256")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.Property<string>("location")
                        .IsRequired()
                        .HasColumnType("varchar(8)");

                    b.Property<long>("mtime_ms")
                        .HasColumnType("bigint");

                    b.Property<Guid>("revision_uid")
                        .HasColumnType("uuid");

                    b.Property<int>("seq")
                        .HasColumnType("integer");

                    b.Property<long>("size")
                        .HasColumnType("bigint");

                    b.Property<Guid>("upload_id")
                        .HasColumnType("uuid");

                    b.HasKey("revision_id");

                    b.HasIndex("device_id");

                    b.HasIndex("revision_uid")
                        .IsUnique();

                    // Declares the same partial index Up creates. HasDatabaseName pins the name
                    // IX_BackupRevision_cloud_pending rather than a name derived from the columns,
                    // and HasFilter repeats Up's predicate text.
                    b.HasIndex("device_id", "revision_id")
                        .HasDatabaseName("IX_BackupRevision_cloud_pending")
                        .HasFilter("cloud_state IS NULL");

                    // Unique (file_id, seq): each sequence number occurs at most once per file.
                    b.HasIndex("file_id", "seq")
                        .IsUnique();

                    b.ToTable("BackupRevision", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupRootRecord", b =>
                {
                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<Guid>("root_id")
                        .HasColumnType("uuid");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<long>("generation")
                        .HasColumnType("bigint");

                    b.Property<string>("kind")
                        .IsRequired()
                        .HasColumnType("varchar(16)");

                    b.Property<DateTime>("updated_at")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("device_id", "root_id");

                    b.ToTable("BackupRoot", (string)null);
                });

            // Matches BackupRosterEntry from Up: device_id as the sole key, required
            // machine_fingerprint and adopt_until, nullable adopted_at, and a non-unique
            // fingerprint index.
            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupRosterEntryRecord", b =>
                {
                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<DateTime>("adopt_until")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTime?>("adopted_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("machine_fingerprint")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.HasKey("device_id");

                    b.HasIndex("machine_fingerprint");

                    b.ToTable("BackupRosterEntry", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupStoreRecord", b =>
                {
                    // A smallint key with no value generation, like BackupCloudState.id.
                    b.Property<short>("id")
                        .HasColumnType("smallint");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("key_id")
                        .HasColumnType("char(16)");

                    b.Property<string>("retention_json")
                        .HasColumnType("varchar(512)");

                    b.Property<string>("retention_last_result")
                        .HasColumnType("varchar(1024)");

                    b.Property<DateTime?>("retention_last_run_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<DateTime?>("retention_pending_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("retention_pending_json")
                        .HasColumnType("varchar(512)");

                    b.Property<Guid>("store_id")
                        .HasColumnType("uuid");

                    b.Property<DateTime?>("updated_at")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("id");

                    b.ToTable("BackupStore", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupUploadChunkRecord", b =>
                {
                    b.Property<Guid>("upload_id")
                        .HasColumnType("uuid");

                    b.Property<int>("i")
                        .HasColumnType("integer");

                    b.Property<string>("chunk_key")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.Property<int>("len")
                        .HasColumnType("integer");

                    b.Property<bool>("needed")
                        .HasColumnType("boolean");

                    b.Property<DateTime?>("received_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("sha256")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    // (upload_id, i) keys each chunk slot of an upload, so slots are ordered by i
                    // and each index is used once.
                    b.HasKey("upload_id", "i");

                    b.HasIndex("chunk_key");

                    b.ToTable("BackupUploadChunk", (string)null);
                });

            modelBuilder.Entity("Patch.Management.EFCore.Backup.BackupUploadRecord", b =>
                {
                    b.Property<Guid>("upload_id")
                        .HasColumnType("uuid");

                    b.Property<int>("attrs")
                        .HasColumnType("integer");

                    b.Property<int>("chunk_bytes")
                        .HasColumnType("integer");

                    b.Property<int>("chunk_count")
                        .HasColumnType("integer");

                    b.Property<DateTime>("created_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<long>("ctime_ms")
                        .HasColumnType("bigint");

                    b.Property<Guid>("device_id")
                        .HasColumnType("uuid");

                    b.Property<DateTime>("expires_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<long?>("file_id")
                        .HasColumnType("bigint");

                    b.Property<string>("file_sha256")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.Property<DateTime>("last_activity_at")
                        .HasColumnType("timestamp with time zone");

                    b.Property<long>("mtime_ms")
                        .HasColumnType("bigint");

                    b.Property<byte[]>("path_enc")
                        .IsRequired()
                        .HasColumnType("bytea");

                    b.Property<string>("path_key")
                        .IsRequired()
                        .HasColumnType("char(64)");

                    b.Property<long?>("revision_id")
                        .HasColumnType("bigint");

                    b.Property<Guid>("root_id")
                        .HasColumnType("uuid");

                    b.Property<int?>("seq")
                        .HasColumnType("integer");

                    b.Property<long>("size")
                        .HasColumnType("bigint");

                    b.Property<string>("state")
                        .IsRequired()
                        .HasColumnType("varchar(16)");

                    b.HasKey("upload_id");

                    b.HasIndex("device_id");

                    // Filtered unique index: among uploads whose state is exactly 'open', a device
                    // can have only one per path_key. Uploads in any other state fall outside the
                    // index and may repeat a path. The filter compares the literal string, so any
                    // other spelling is not covered.
                    b.HasIndex("device_id", "path_key")
                        .IsUnique()
                        .HasFilter("state = 'open'");

                    // Leading with state and then expires_at suits finding uploads in one state
                    // bounded or ordered by their expiry time.
                    b.HasIndex("state", "expires_at");

                    b.ToTable("BackupUpload", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
