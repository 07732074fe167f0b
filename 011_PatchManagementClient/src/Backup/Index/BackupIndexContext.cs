/*
 * Maps row classes onto relational tables through Entity Framework Core, giving a local index of
 * backup roots, file entries, user rules, uploads, tombstones, restores, operator restores,
 * notices, runs and a key-value table. BackupIndexContext exposes one DbSet per table, and
 * OnModelCreating fixes each table's name, key, text column types and lengths, required columns
 * and indexes. Properties it leaves out take their column type and nullability from EF Core
 * conventions. Shown row classes are plain property bags whose snake_case property names become
 * the column names.
 */
using Microsoft.EntityFrameworkCore;

namespace Patch.Management.Client.Backup.Index
{
    /// <summary>
    /// Each settable DbSet property is discovered and filled by EF Core when the context is
    /// constructed, so callers query and add rows through these without creating sets themselves.
    /// </summary>
    public sealed class BackupIndexContext : DbContext
    {
        /// <summary>
        /// Differs from EF Core's default history table name, so migration records for this model
        /// can sit apart from another model's records in the same database wherever the options
        /// apply it.
        /// </summary>
        public const string MigrationsHistoryTable = "__EFMigrationsHistory_BackupIndex";

        public DbSet<BackupIndexKv> Kv { get; set; }

        public DbSet<BackupRootRow> Roots { get; set; }

        public DbSet<BackupEntryRow> Entries { get; set; }

        public DbSet<BackupUserRuleRow> UserRules { get; set; }

        public DbSet<BackupUploadRow> Uploads { get; set; }

        public DbSet<BackupTombstoneRow> Tombstones { get; set; }

        public DbSet<BackupRestoreRow> Restores { get; set; }

        public DbSet<BackupRunRow> Runs { get; set; }

        public DbSet<BackupOperatorRow> OperatorRestores { get; set; }

        public DbSet<BackupNoticeRow> Notices { get; set; }

        /// <summary>
        /// Typed options let whoever builds the context choose the provider and connection; the
        /// body adds nothing.
        /// </summary>
        public BackupIndexContext(DbContextOptions<BackupIndexContext> options) : base(options)
        {
        }

        /// <summary>
        /// Unlisted value-type columns follow convention: a long becomes a NOT NULL column and a
        /// long? a nullable one, so most timestamp and counter columns get their shape from the row
        /// classes.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<BackupIndexKv>(eb =>
            {
                eb.ToTable("kv");
                eb.HasKey(k => k.key);
                // Keys are caller-chosen strings, not generated, so inserting a key that already
                // exists fails instead of adding a second row.
                eb.Property(k => k.key).HasColumnType("TEXT").HasMaxLength(64);
                // value is required: null fails on save.
                eb.Property(k => k.value).HasColumnType("TEXT").IsRequired(true);
                eb.Property(k => k.updated_ms).HasColumnType("INTEGER").IsRequired(true);
            });

            modelBuilder.Entity<BackupRootRow>(eb =>
            {
                eb.ToTable("roots");
                eb.HasKey(r => r.root_id);
                // 36 characters fits a hyphenated GUID in text form (32 hex digits plus 4
                // hyphens); every root_id column in this model uses the same width.
                eb.Property(r => r.root_id).HasColumnType("TEXT").HasMaxLength(36);
                eb.Property(r => r.root_key).HasColumnType("TEXT").HasMaxLength(600).IsRequired(true);
                // Unique, so a second root with an existing root_key fails at SaveChanges.
                eb.HasIndex(r => r.root_key).IsUnique(true);
                // Holds values such as KindFixed and KindKnownFolder; "known_folder" is 12
                // characters, within the 16 allowed.
                eb.Property(r => r.kind).HasColumnType("TEXT").HasMaxLength(16).IsRequired(true);
                eb.Property(r => r.policy_hint).HasColumnType("TEXT").HasMaxLength(64);
                // 184 characters is the width given to every SID column in this model: owner_sid,
                // created_by_sid and requested_by_sid.
                eb.Property(r => r.owner_sid).HasColumnType("TEXT").HasMaxLength(184);
                eb.Property(r => r.local_path).HasColumnType("TEXT").HasMaxLength(2048);
                eb.Property(r => r.identity).HasColumnType("TEXT").HasMaxLength(128);
                eb.Property(r => r.fs).HasColumnType("TEXT").HasMaxLength(16);
                eb.Property(r => r.state).HasColumnType("TEXT").HasMaxLength(32).IsRequired(true);
                eb.Property(r => r.hold_reason).HasColumnType("TEXT").HasMaxLength(32);
            });

            modelBuilder.Entity<BackupEntryRow>(eb =>
            {
                eb.ToTable("entries");
                eb.HasKey(e => e.entry_id);
                // The store assigns entry_id on insert, so a new row can be added with 0 and
                // carries its assigned id after SaveChanges.
                eb.Property(e => e.entry_id).ValueGeneratedOnAdd();
                eb.Property(e => e.root_id).HasColumnType("TEXT").HasMaxLength(36).IsRequired(true);
                eb.Property(e => e.name).HasColumnType("TEXT").HasMaxLength(255).IsRequired(true);
                eb.Property(e => e.name_key).HasColumnType("TEXT").HasMaxLength(255).IsRequired(true);
                eb.Property(e => e.rel_path).HasColumnType("TEXT").HasMaxLength(4096).IsRequired(true);
                eb.Property(e => e.file_ref).HasColumnType("TEXT").HasMaxLength(64);
                eb.Property(e => e.state).HasColumnType("TEXT").HasMaxLength(24).IsRequired(true);
                // 64 characters fits a SHA-256 digest written in hex, 32 bytes at two characters
                // each; synced_sha256 below has the same width.
                eb.Property(e => e.content_sha256).HasColumnType("TEXT").HasMaxLength(64);
                eb.Property(e => e.synced_sha256).HasColumnType("TEXT").HasMaxLength(64);
                eb.Property(e => e.last_error).HasColumnType("TEXT").HasMaxLength(48);

                // Within one root, siblings under the same parent_id cannot share a name_key, even
                // when their name values differ; because parent_id is a non-nullable long, every
                // entry, top-level ones included, carries some parent value in this key.
                eb.HasIndex(e => new { e.root_id, e.parent_id, e.name_key }).IsUnique(true);
                // Serves queries that filter on root and state and then range over or sort by
                // next_attempt_ms.
                eb.HasIndex(e => new { e.root_id, e.state, e.next_attempt_ms });
                // Non-unique, so several entries may share one file_ref, and the column accepts
                // null.
                eb.HasIndex(e => e.file_ref);
            });

            modelBuilder.Entity<BackupUserRuleRow>(eb =>
            {
                eb.ToTable("user_rules");
                eb.HasKey(r => r.rule_id);
                eb.Property(r => r.rule_id).ValueGeneratedOnAdd();
                eb.Property(r => r.root_id).HasColumnType("TEXT").HasMaxLength(36).IsRequired(true);
                // glob is optional and entry_id, left to convention, is nullable, so a rule can be
                // saved with either, both or neither set; only action is required.
                eb.Property(r => r.glob).HasColumnType("TEXT").HasMaxLength(260);
                eb.Property(r => r.action).HasColumnType("TEXT").HasMaxLength(16).IsRequired(true);
                eb.Property(r => r.created_by_sid).HasColumnType("TEXT").HasMaxLength(184);
                // Supports loading every rule of one root.
                eb.HasIndex(r => r.root_id);
            });

            modelBuilder.Entity<BackupUploadRow>(eb =>
            {
                eb.ToTable("uploads");
                eb.HasKey(u => u.upload_id);
                eb.Property(u => u.upload_id).HasColumnType("TEXT").HasMaxLength(36);
                // At most one upload row per entry: inserting a second upload for the same
                // entry_id fails until the first is removed.
                eb.HasIndex(u => u.entry_id).IsUnique(true);
                eb.Property(u => u.plan_sha256).HasColumnType("TEXT").HasMaxLength(64).IsRequired(true);
                eb.Property(u => u.file_sha256).HasColumnType("TEXT").HasMaxLength(64).IsRequired(true);
                // Required binary column; a null array fails on save, and nothing in this model
                // ties its length to chunk_count.
                eb.Property(u => u.sent_bitmap).HasColumnType("BLOB").IsRequired(true);
            });

            modelBuilder.Entity<BackupTombstoneRow>(eb =>
            {
                eb.ToTable("tombstones");
                eb.HasKey(t => t.tombstone_id);
                // Tombstone ids are generated by the store, like entry ids.
                eb.Property(t => t.tombstone_id).ValueGeneratedOnAdd();
                eb.Property(t => t.root_id).HasColumnType("TEXT").HasMaxLength(36).IsRequired(true);
                eb.Property(t => t.rel_path).HasColumnType("TEXT").HasMaxLength(4096).IsRequired(true);
                eb.Property(t => t.batch_id).HasColumnType("TEXT").HasMaxLength(36);
                eb.Property(t => t.hold_id).HasColumnType("TEXT").HasMaxLength(36);
                eb.Property(t => t.state).HasColumnType("TEXT").HasMaxLength(16).IsRequired(true);
                // Supports listing a root's tombstones in a given state.
                eb.HasIndex(t => new { t.root_id, t.state });
            });

            modelBuilder.Entity<BackupRestoreRow>(eb =>
            {
                eb.ToTable("restores");
                eb.HasKey(r => r.restore_id);
                eb.Property(r => r.restore_id).HasColumnType("TEXT").HasMaxLength(36);
                eb.Property(r => r.mode).HasColumnType("TEXT").HasMaxLength(16).IsRequired(true);
                eb.Property(r => r.requested_by_sid).HasColumnType("TEXT").HasMaxLength(184);
                eb.Property(r => r.state).HasColumnType("TEXT").HasMaxLength(24).IsRequired(true);
                eb.Property(r => r.error_code).HasColumnType("TEXT").HasMaxLength(48);
                // Optional here, unlike root_id in entries, tombstones and user rules.
                eb.Property(r => r.root_id).HasColumnType("TEXT").HasMaxLength(36);
                // Refers to an operator_restores row by its 36-character id; the separate index
                // below supports finding every restore with the same operator_restore_id.
                eb.Property(r => r.operator_restore_id).HasColumnType("TEXT").HasMaxLength(36);
                eb.Property(r => r.final_name).HasColumnType("TEXT").HasMaxLength(260);
                eb.Property(r => r.conflict_name).HasColumnType("TEXT").HasMaxLength(260);
                eb.Property(r => r.target_path).HasColumnType("TEXT").HasMaxLength(4096);
                // Supports queries by state that range over or sort by created_ms.
                eb.HasIndex(r => new { r.state, r.created_ms });
                eb.HasIndex(r => r.operator_restore_id);
            });

            modelBuilder.Entity<BackupOperatorRow>(eb =>
            {
                eb.ToTable("operator_restores");
                // This table's key is also named restore_id, but it is a separate table from
                // restores.
                eb.HasKey(r => r.restore_id);
                eb.Property(r => r.restore_id).HasColumnType("TEXT").HasMaxLength(36);
                eb.Property(r => r.mode).HasColumnType("TEXT").HasMaxLength(16).IsRequired(true);
                // reason and operator_name are both required; reason holds up to 500 characters.
                eb.Property(r => r.reason).HasColumnType("TEXT").HasMaxLength(500).IsRequired(true);
                eb.Property(r => r.operator_name).HasColumnType("TEXT").HasMaxLength(256).IsRequired(true);
                eb.Property(r => r.state).HasColumnType("TEXT").HasMaxLength(16).IsRequired(true);
                // Optional, next to the required state, with the same 16-character limit.
                eb.Property(r => r.reported_state).HasColumnType("TEXT").HasMaxLength(16);
                eb.HasIndex(r => r.state);
            });

            modelBuilder.Entity<BackupNoticeRow>(eb =>
            {
                eb.ToTable("notices");
                eb.HasKey(n => n.notice_id);
                eb.Property(n => n.notice_id).HasColumnType("TEXT").HasMaxLength(36);
                eb.Property(n => n.operator_restore_id).HasColumnType("TEXT").HasMaxLength(36).IsRequired(true);
                eb.Property(n => n.owner_sid).HasColumnType("TEXT").HasMaxLength(184);
                eb.Property(n => n.state).HasColumnType("TEXT").HasMaxLength(16).IsRequired(true);
                // One notice per pair of operator restore and owner SID; saving a second for the
                // same pair fails.
                eb.HasIndex(n => new { n.operator_restore_id, n.owner_sid }).IsUnique(true);
                // Supports finding all notices for one owner across operator restores.
                eb.HasIndex(n => n.owner_sid);
            });

            modelBuilder.Entity<BackupRunRow>(eb =>
            {
                eb.ToTable("runs");
                eb.HasKey(r => r.run_id);
                eb.Property(r => r.run_id).HasColumnType("TEXT").HasMaxLength(36);
                eb.Property(r => r.kind).HasColumnType("TEXT").HasMaxLength(16).IsRequired(true);
                eb.Property(r => r.outcome).HasColumnType("TEXT").HasMaxLength(16).IsRequired(true);
                // started_ms is left to convention; this index supports ordering or ranging runs
                // by it.
                eb.HasIndex(r => r.started_ms);
            });
        }
    }

    /// <summary>
    /// One row per key; updated_ms is a NOT NULL INTEGER column.
    /// </summary>
    public sealed class BackupIndexKv
    {
        /// <summary>
        /// default! only silences the nullable warning: a new instance holds null here until set,
        /// and the required column then rejects it on save.
        /// </summary>
        public string key { get; set; } = default!;

        public string value { get; set; } = default!;

        public long updated_ms { get; set; }
    }

    public sealed class BackupRootRow
    {
        /// <summary>
        /// The kind values a root can carry.
        /// </summary>
        public const string KindFixed = "fixed";

        public const string KindKnownFolder = "known_folder";

        public string root_id { get; set; } = default!;

        public string root_key { get; set; } = default!;

        public string kind { get; set; } = default!;

        public string? policy_hint { get; set; }

        public string? owner_sid { get; set; }

        public string? local_path { get; set; }

        public string? identity { get; set; }

        public string? fs { get; set; }

        public string state { get; set; } = default!;

        /// <summary>
        /// Both generations are NOT NULL longs that start at 0 in a new instance until a caller
        /// sets them.
        /// </summary>
        public long server_generation { get; set; }

        public long reconciled_generation { get; set; }

        public bool registered { get; set; }

        /// <summary>
        /// These timestamps are nullable and stay null until a caller records a value.
        /// </summary>
        public long? last_scan_ms { get; set; }

        public long? last_complete_scan_ms { get; set; }

        public long? last_success_ms { get; set; }

        public string? hold_reason { get; set; }

        public long created_ms { get; set; }

        public long updated_ms { get; set; }
    }

    public sealed class BackupEntryRow
    {
        public long entry_id { get; set; }

        public string root_id { get; set; } = default!;

        /// <summary>
        /// Non-nullable, and part of the unique sibling key on root_id, parent_id and name_key.
        /// </summary>
        public long parent_id { get; set; }

        public string name { get; set; } = default!;

        public string name_key { get; set; } = default!;

        public string rel_path { get; set; } = default!;

        public bool is_dir { get; set; }

        public long size { get; set; }

        public long mtime_ticks { get; set; }

        public long ctime_ticks { get; set; }

        public int attrs { get; set; }

        public string? file_ref { get; set; }

        public string state { get; set; } = default!;

        public string? content_sha256 { get; set; }

        /// <summary>
        /// The synced_* fields are all nullable, so a freshly added entry can be saved with none of
        /// them set.
        /// </summary>
        public long? server_file_id { get; set; }

        public long? synced_revision_id { get; set; }

        public string? synced_sha256 { get; set; }

        public long? synced_size { get; set; }

        public long? synced_mtime_ticks { get; set; }

        public int? synced_attrs { get; set; }

        /// <summary>
        /// attempts and next_attempt_ms are NOT NULL and start at 0 in a new instance;
        /// next_attempt_ms is the last column of the state index.
        /// </summary>
        public int attempts { get; set; }

        public long next_attempt_ms { get; set; }

        public string? last_error { get; set; }

        public long? absent_since_ms { get; set; }
    }

    public sealed class BackupUserRuleRow
    {
        public long rule_id { get; set; }

        public string root_id { get; set; } = default!;

        public long? entry_id { get; set; }

        public string? glob { get; set; }

        public string action { get; set; } = default!;

        public string? created_by_sid { get; set; }

        public long created_ms { get; set; }
    }

    public sealed class BackupUploadRow
    {
        public string upload_id { get; set; } = default!;

        /// <summary>
        /// Unique across uploads, as configured above.
        /// </summary>
        public long entry_id { get; set; }

        public string plan_sha256 { get; set; } = default!;

        public string file_sha256 { get; set; } = default!;

        public long size { get; set; }

        /// <summary>
        /// chunk_count is a plain int column, stored independently of sent_bitmap.
        /// </summary>
        public int chunk_count { get; set; }

        public byte[] sent_bitmap { get; set; } = default!;

        public long created_ms { get; set; }

        public long expires_ms { get; set; }
    }

    public sealed class BackupTombstoneRow
    {
        public long tombstone_id { get; set; }

        public string root_id { get; set; } = default!;

        /// <summary>
        /// Nullable here, so a tombstone can be saved without an entry_id.
        /// </summary>
        public long? entry_id { get; set; }

        public string rel_path { get; set; } = default!;

        public long? server_file_id { get; set; }

        /// <summary>
        /// Non-nullable here, unlike the nullable absent_since_ms on entries.
        /// </summary>
        public long absent_since_ms { get; set; }

        public string? batch_id { get; set; }

        public string? hold_id { get; set; }

        public string state { get; set; } = default!;

        public long created_ms { get; set; }
    }
}
