using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;

namespace Patch.Management.Server.Backup;

public enum BackupStoreKeyState
{
    /// <summary>Not initialized yet.</summary>
    None,
    Ok,
    /// <summary>The key file is gone while the store holds data written under a key.</summary>
    Missing,
    /// <summary>The key file does not open.</summary>
    Unreadable,
    /// <summary>The key file holds another key than the one the catalogue names.</summary>
    KeyMismatch
}

/// <summary>The store master key, sealed in the protected auth folder (<c>backup-store-key.dat</c>), and the
/// store keys derived from it for the store id. A fresh store makes its master key; a store with data never
/// gets a new one (its data would no longer open).</summary>
public sealed class BackupStoreKeyService
{
    private const string FileName = "backup-store-key.dat";
    private const string Purpose = "pm3:backup-store-key:v1";

    private readonly AuthFolder _folder;
    private readonly ILogger<BackupStoreKeyService> _logger;

    public BackupStoreKeyService(AuthFolder folder, ILogger<BackupStoreKeyService> logger)
    {
        _folder = folder ?? throw new ArgumentNullException(nameof(folder));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public BackupStoreKeyState State { get; private set; }

    public BackupStoreKeys? Keys { get; private set; }

    public string StoreId { get; private set; } = "";

    /// <param name="keyId">The key id the catalogue names, null while none was recorded.</param>
    public BackupStoreKeyState Initialize(Guid storeId, string? keyId, bool hasData)
    {
        StoreId = storeId.ToString("D");
        Keys?.Dispose();
        Keys = null;
        var status = _folder.TryRead(FileName, Purpose, out var smk, out var problem);
        if (status == AuthFileStatus.Absent)
        {
            if (hasData || !string.IsNullOrWhiteSpace(keyId))
            {
                _logger.LogError("The backup store key is missing while the store holds data under key {KeyId}; the store routes answer 503", keyId);
                return State = BackupStoreKeyState.Missing;
            }
            smk = RandomNumberGenerator.GetBytes(32);
            _folder.Write(FileName, Purpose, smk);
        }
        else if (status != AuthFileStatus.Ok || smk.Length != 32)
        {
            _logger.LogError("The backup store key does not open ({Problem}); the store routes answer 503", problem ?? "not 32 bytes");
            return State = BackupStoreKeyState.Unreadable;
        }
        var keys = BackupCrypto.DeriveStoreKeys(smk, StoreId);
        CryptographicOperations.ZeroMemory(smk);
        if (!string.IsNullOrWhiteSpace(keyId) && keyId.Trim() != keys.KeyId)
        {
            keys.Dispose();
            _logger.LogError("The backup store key is key {Held}, the catalogue's store was written under {KeyId}; the store routes answer 503",
                keys.KeyId, keyId);
            return State = BackupStoreKeyState.KeyMismatch;
        }
        Keys = keys;
        return State = BackupStoreKeyState.Ok;
    }

    /// <summary>Stores a recovered master key for <paramref name="storeId"/>; the caller initializes again.</summary>
    public void Adopt(Guid storeId, byte[] smk)
    {
        _folder.Write(FileName, Purpose, smk);
        StoreId = storeId.ToString("D");
    }
}
