using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Helpers.Security.Folders;

namespace Patch.Management.Client.Backup.Index;

/// <summary>The index could not be opened or migrated; <see cref="Reason"/> says why, without paths.</summary>
public sealed class BackupIndexUnavailableException(string reason, Exception? inner = null)
    : Exception("The backup index is not available: " + reason, inner)
{
    public string Reason { get; } = reason;
}

/// <summary>
/// The backup index: one SQLite file in a protected folder. Readers open their own contexts; every
/// write goes through <see cref="WriteAsync{T}"/>, one at a time, so SQLite never sees two writers.
/// </summary>
public sealed class BackupIndexStore
{
    public const string FileName = "backup-index.db";

    private readonly IFolderSecurity _security;
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly DbContextOptions<BackupIndexContext> _options;

    public BackupIndexStore(string folder, IFolderSecurity security)
    {
        if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("The backup index folder is required.", nameof(folder));
        Folder = Path.GetFullPath(folder);
        _security = security ?? throw new ArgumentNullException(nameof(security));
        var connection = new SqliteConnectionStringBuilder { DataSource = Path.Combine(Folder, FileName) }.ToString();
        _options = new DbContextOptionsBuilder<BackupIndexContext>()
            .UseSqlite(connection, o => o.MigrationsHistoryTable(BackupIndexContext.MigrationsHistoryTable))
            .Options;
    }

    /// <summary>The folder that holds the index file and the restore staging folder.</summary>
    public string Folder { get; }

    public BackupIndexContext CreateContext() => new(_options);

    /// <summary>Creates the protected folder and brings the index to the latest migration.</summary>
    public async Task MigrateAsync(CancellationToken ct)
    {
        if (!ProtectedFolders.TryEnsureChild(_security, Folder, out var reason))
            throw new BackupIndexUnavailableException("folder_not_protected: " + reason);
        try
        {
            await using var db = CreateContext();
            await db.Database.MigrateAsync(ct).ConfigureAwait(false);
        }
        catch (SqliteException ex)
        {
            throw new BackupIndexUnavailableException("sqlite_" + ex.SqliteErrorCode, ex);
        }
    }

    /// <summary>Runs one write on a context of its own, after every earlier write has finished.</summary>
    public async Task<T> WriteAsync<T>(Func<BackupIndexContext, CancellationToken, Task<T>> work, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(work);
        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var db = CreateContext();
            return await work(db, ct).ConfigureAwait(false);
        }
        finally
        {
            _write.Release();
        }
    }
}

/// <summary>A file of the index as the reconcile pass compares it with the server's list.</summary>
public sealed class BackupReconcileRow
{
    public string path { get; init; } = default!;

    public string path_key { get; init; } = default!;

    /// <summary>The root generation the index holds this file's upload at (the root's server generation for a synced file); 0 when it holds none.</summary>
    public long last_uploaded_generation { get; init; }
}

/// <summary>The reconcile pass's reads and writes of the entries.</summary>
public static class BackupIndexQueries
{
    private const int Chunk = 500;

    /// <summary>The ids of a root's files, in chunks that stay within SQLite's parameter limits.</summary>
    public static async Task<List<long[]>> EligibleFileIdsAsync(this BackupIndexContext db, string rootId, CancellationToken ct)
    {
        var ids = await db.Entries.AsNoTracking().Where(e => e.root_id == rootId && !e.is_dir)
            .OrderBy(e => e.entry_id).Select(e => e.entry_id).ToListAsync(ct).ConfigureAwait(false);
        return [.. ids.Chunk(Chunk)];
    }

    /// <summary>One file: its path and the generation the index holds its upload at.</summary>
    public static async Task<BackupReconcileRow?> GetAsync(this BackupIndexContext db, long entryId, CancellationToken ct)
    {
        var row = await db.Entries.AsNoTracking().SingleOrDefaultAsync(e => e.entry_id == entryId, ct).ConfigureAwait(false);
        if (row is null)
            return null;
        var generation = await db.Roots.AsNoTracking().Where(r => r.root_id == row.root_id).Select(r => r.server_generation)
            .SingleOrDefaultAsync(ct).ConfigureAwait(false);
        return new BackupReconcileRow
        {
            path = row.rel_path,
            path_key = BackupPathRules.KeyForm(row.rel_path),
            last_uploaded_generation = row.state == "synced" && row.server_file_id is not null ? generation : 0,
        };
    }

    /// <summary>Drops the upload claim of one file, so the next transfer sends it again.</summary>
    public static Task ClearUploadedGenerationAsync(this BackupIndexContext db, long entryId, CancellationToken ct)
        => db.Entries.Where(e => e.entry_id == entryId).ExecuteUpdateAsync(s => s
            .SetProperty(e => e.state, "pending").SetProperty(e => e.synced_revision_id, (long?)null)
            .SetProperty(e => e.attempts, 0).SetProperty(e => e.next_attempt_ms, 0L)
            .SetProperty(e => e.last_error, (string?)null), ct);
}
