using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Helpers.File;
using Patch.Management.Core.Timing;
using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup;

/// <summary>
/// What the service thinks about the store: are the keys usable, is there
/// room on disk (checked every time something is written, never by a task),
/// and does the store file belong to this store.
/// </summary>
public sealed class BackupStoreState
{
  /// <summary>
  /// Null in _storeFile means not yet checked. Missing differs from Mismatch only in that WireState
  /// reports it as unavailable rather than key_mismatch.
  /// </summary>
  enum StoreFileCheck
  {
    Ok,
    Mismatch,
    Missing,
  }

  readonly BackupStoreGuard _guard;
  readonly BackupStoreKeyService _keys;
  readonly BackupStorePaths _paths;
  readonly IBackupDisk _disk;
  readonly IBackupCatalog _catalog;
  readonly TimeProvider _time;
  readonly ILogger<BackupStoreState> _logger;
  readonly object _gate = new ();

  /// <summary>
  /// Volatile because Usable reads these without taking _gate.
  /// </summary>
  volatile bool _initialized;
  volatile bool _adopting;
  StoreFileCheck? _storeFile;
  /// <summary>
  /// Set only when the catalog held no data at initialization, so a missing store file is recreated
  /// only on a fresh store.
  /// </summary>
  bool _mayWriteStoreFile;
  bool _full;
  long? _databaseBytes;

  public BackupStoreState(
    BackupStoreGuard guard,
    BackupStoreKeyService keys,
    BackupStorePaths paths,
    IBackupDisk disk,
    IBackupCatalog catalog,
    TimeProvider time,
    ILogger<BackupStoreState> logger)
  {
    _guard = guard ?? throw new ArgumentNullException(nameof(guard));
    _keys = keys ?? throw new ArgumentNullException(nameof(keys));
    _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    _disk = disk ?? throw new ArgumentNullException(nameof(disk));
    _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    _time = time ?? throw new ArgumentNullException(nameof(time));
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
  }

  public BackupStoreKeys? Keys => Usable ? _keys.Keys : null;
  public string StoreId => _keys.StoreId;

  /// <summary>
  /// StoreFileOk is evaluated last, so the store file is only read once the keys and guard already
  /// pass.
  /// </summary>
  public bool Usable =>
    _initialized && !_adopting && _guard.Trusted &&
    _keys.State == BackupStoreKeyState.Ok && StoreFileOk();

  /// <summary>ok / full / key_mismatch / unavailable. A bad store file
  /// shows up here even while the keys are usable: the operator sees the
  /// same state as with a wrong machine key, and can tell them apart by
  /// the log and by the catalog still listing the data.</summary>
  public string WireState
  {
    get
    {
      // Checked before Usable so a wrong key or foreign store file reports key_mismatch rather
      // than the generic unavailable.
      if (_keys.State == BackupStoreKeyState.KeyMismatch || StoreFileMismatch)
        return "key_mismatch";
      if (!Usable)
        return "unavailable";
      lock (_gate)
        return _full ? "full" : "ok";
    }
  }

  /// <summary>Resolves the store identity (sweeping crash leftovers and
  /// creating one on a fresh host) and checks the room.</summary>
  public async Task InitializeAsync(CancellationToken ct)
  {
    var store = await _catalog.StoreAsync(ct)
      ?? throw new InvalidOperationException("The backup store row is missing.");
    var hasData = await _catalog.HasDataAsync(ct);
    // DataExpected is set before EnsureTrusted, which runs before the keys are initialized.
    _guard.DataExpected = hasData;
    _guard.EnsureTrusted();

    var state = _keys.Initialize(store.store_id, store.key_id, hasData);
    // A fresh store gets its key id recorded in the catalog the first time the keys come up
    // usable.
    if (state == BackupStoreKeyState.Ok && store.key_id is null)
    {
      store.key_id = _keys.Keys!.KeyId;
      store.updated_at = _time.GetUtcNow().UtcDateTime;
      await _catalog.SaveStoreAsync(store, ct);
    }
    lock (_gate)
    {
      // Clearing the cached check forces the store file to be read again against the keys just
      // initialized.
      _storeFile = null;
      _mayWriteStoreFile = !hasData;
    }
    // Set before RefreshSpace so the store is reported initialized even if the space query throws.
    _initialized = true;
    RefreshSpace(await _catalog.ReservedBytesTotalAsync(ct));
  }

  /// <summary>Recovery adopts the key image under the same store id: the
  /// identity rides with the keys, so the media stays readable. Only valid
  /// on a store with no data; the catalog is empty then, so the verified
  /// image comes in whole. Returns false when the image is not theirs.</summary>
  public async Task<bool> AdoptRecoveredStoreAsync(Guid storeId, byte[] smk, CancellationToken ct)
  {
    ArgumentNullException.ThrowIfNull(smk);
    // While set, Usable is false, so uploads see the store as unavailable during the swap.
    _adopting = true;
    try
    {
      // Adoption replaces the identity, so it is refused once any data is catalogued under the
      // current one.
      if (await _catalog.HasDataAsync(ct))
        return false;

      var store = await _catalog.StoreAsync(ct)
        ?? throw new InvalidOperationException("The backup store row is missing.");
      string keyId;
      using (var keys = BackupCrypto.DeriveStoreKeys(smk, storeId.ToString("D")))
        keyId = keys.KeyId;

      store.store_id = storeId;
      store.key_id = keyId;

      // The image came from another host: its destinations answer for
      // machines of theirs and the old policy answers nothing here. The
      // next policy pull brings this host's own.
      store.retention_json = null;
      store.retention_pending_json = null;
      store.retention_pending_at = null;
      store.updated_at = _time.GetUtcNow().UtcDateTime;
      await _catalog.SaveStoreAsync(store, ct);

      // The catalog row is saved before the keys are swapped, and InitializeAsync below reads both
      // back.
      _keys.Adopt(storeId, smk);
      lock (_gate)
      {
        // A store file from the store that was mounted here before
        // would answer mismatch for every upload. Nothing references it:
        // a new one comes with the first backup.
        if (File.Exists(_paths.StoreFile))
          File.Delete(_paths.StoreFile);
      }
      await InitializeAsync(ct);
    }
    finally
    {
      _adopting = false;
    }
    // False when initialization left the store unusable or resolved to another id than the one
    // adopted.
    return Usable && string.Equals(StoreId, storeId.ToString("D"), StringComparison.Ordinal);
  }

  /// <summary>Called where something is about to be written: no task walks
  /// the folder. True when the store, minus what is promised for writes
  /// still running, keeps the floor after <paramref name="additional"/>.
  /// Unknown means room assumed, not no.</summary>
  public bool HasRoom(long reservedTotal, long additional)
  {
    var free = _disk.FreeBytes(_paths.Store);
    // An unknown free size counts as room, so a disk query that cannot answer never blocks writes.
    if (free is null)
      return true;
    // An unknown total gives Floor(0), which is the 20 GB minimum.
    var total = _disk.TotalBytes(_paths.Store) ?? 0;
    lock (_gate)
    {
      Update(free.Value, total, reservedTotal);
      // Once full, writes stay refused until Update clears the flag with its margin, even if this
      // request alone would fit.
      if (_full)
        return false;
      // For example, with 100 GB free, 30 GB reserved, 40 GB requested and a 20 GB floor: 30 GB
      // remains, so the write fits.
      if (free.Value - reservedTotal - additional >= Floor(total))
        return true;
      // Only this request is refused when it alone would break the floor, but the flag still goes
      // up for every caller.
      MarkFull(free.Value, total);
      return false;
    }
  }

  /// <summary>After a release or a finisher lowered the promises: the
  /// way back for the full flag costs nothing to check.</summary>
  public void RefreshSpace(long reservedTotal)
  {
    var free = _disk.FreeBytes(_paths.Store);
    if (free is null)
      return;
    lock (_gate)
      Update(free.Value, _disk.TotalBytes(_paths.Store) ?? 0, reservedTotal);
  }

  public void SetDatabaseBytes(long? bytes)
  {
    lock (_gate)
      _databaseBytes = bytes;
  }

  public long? DatabaseBytes
  {
    get { lock (_gate) return _databaseBytes; }
  }

  public bool Full
  {
    get { lock (_gate) return _full; }
  }

  /// <summary>The floor: 10% of the store, never below 20 GB.</summary>
  public static long Floor(long totalBytes) =>
    Math.Max(21474836480L, totalBytes / 100 * 10);

  void Update(long free, long total, long reservedTotal)
  {
    // Either occupant alone leaves too little room, and the free space is
    // what the filesystem sees: on a shared media that is what was lost.
    var databaseTooBig = _databaseBytes is { } database && database > free / 100 * 25;
    var available = free - reservedTotal;
    if (!_full && (databaseTooBig || available < Floor(total)))
      MarkFull(free, total);
    else if (_full && !databaseTooBig && available >= Floor(total) + total / 100 * 5)
    {
      _full = false;
      _logger.LogInformation("The backup store has room again ({Free} bytes free)", free);
    }
  }

  void MarkFull(long free, long total)
  {
    // Logs the warning once per full episode.
    if (_full)
      return;
    _full = true;
    _logger.LogWarning(
      "The backup store is full: {Free} bytes free, floor {Floor} bytes; uploads answer 507 store_full",
      free, Floor(total));
  }

  /// <summary>The folder holds a store file that belongs to another store
  /// or does not read.</summary>
  bool StoreFileMismatch
  {
    get { lock (_gate) return _storeFile == StoreFileCheck.Mismatch; }
  }

  /// <summary>True once the folder is known to be this store's. The answer
  /// is kept until the next initialization; a file that cannot be checked
  /// is tried again on the next call.</summary>
  bool StoreFileOk()
  {
    lock (_gate)
    {
      // A cached Ok or Mismatch stands until the next initialization; IO errors leave it null so
      // the next call retries.
      if (_storeFile is { } known)
        return known == StoreFileCheck.Ok;
      // Checked without the keys or guard, a mismatch would be recorded against the wrong
      // identity.
      if (_keys.Keys is not { } keys || !_guard.Trusted)
        return false;
      try
      {
        _storeFile = CheckStoreFile(_keys.StoreId, keys.KeyId);
      }
      catch (Exception error) when (error is IOException or UnauthorizedAccessException)
      {
        _logger.LogError("{File} cannot be checked ({Message}); the store routes answer 503",
          _paths.StoreFile, error.Message);
        return false;
      }
      if (_storeFile is not StoreFileCheck.Ok)
        return false;
      // Once this folder is confirmed as the store, the guard expects data from now on.
      _guard.DataExpected = true;
      return true;
    }
  }

  StoreFileCheck CheckStoreFile(string storeId, string keyId)
  {
    var existing = AtomicFile.Read(_paths.StoreFile,
      text => JsonSerializer.Deserialize<BackupStoreFile>(text, BackupJson.Options));
    if (existing.Status is AtomicReadStatus.Ok)
    {
      // Both store id and key id must match; the same store under another key is still a mismatch.
      if (string.Equals(existing.Value!.StoreId, storeId, StringComparison.Ordinal)
        && string.Equals(existing.Value.KeyId, keyId, StringComparison.Ordinal))
        return StoreFileCheck.Ok;
      _logger.LogError(
        "The backup store folder belongs to store {FileStoreId} key {FileKeyId}, the catalog and key file to store {StoreId} key {KeyId}; the store routes answer 503",
        existing.Value.StoreId, existing.Value.KeyId, storeId, keyId);
      return StoreFileCheck.Mismatch;
    }
    if (existing.Status is AtomicReadStatus.Unreadable)
    {
      // A drive error while reading must not write a new file (the store
      // folder would end up with two parallel files).
      _logger.LogError("{File} does not read; the store routes answer 503 until an administrator fixes it",
        _paths.StoreFile);
      return StoreFileCheck.Mismatch;
    }
    // A missing file counts as a lost folder once the catalog has data. Writing a fresh one would
    // hide the loss.
    if (!_mayWriteStoreFile)
    {
      _logger.LogError(
        "{File} is missing while the catalog holds data: the store folder was lost or replaced. It is not written again; the store routes answer 503 until an administrator restores the folder and restarts the service",
        _paths.StoreFile);
      return StoreFileCheck.Missing;
    }
    // Written atomically with the current keys; this is the only place a store file is created.
    AtomicFile.WriteAllText(_paths.StoreFile, JsonSerializer.Serialize(
      new BackupStoreFile
      {
        StoreId = storeId,
        KeyId = keyId,
        CreatedMs = _time.GetUtcNow().ToUnixTimeMilliseconds(),
      }, BackupJson.Options));
    return StoreFileCheck.Ok;
  }
}
