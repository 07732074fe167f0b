using System.Security.Cryptography;

namespace Patch.Management.Core.Backup;

/// <summary>
/// The keys of one backup store (<see cref="BackupCrypto.DeriveStoreKeys"/>): the data key seals what the
/// store keeps, the index key names it; <see cref="KeyId"/> names the pair without revealing it.
/// Disposing clears both keys.
/// </summary>
public sealed class BackupStoreKeys : IDisposable
{
    private readonly byte[] _data;
    private readonly byte[] _index;

    internal BackupStoreKeys(byte[] data, byte[] index, string keyId)
    {
        _data = data;
        _index = index;
        KeyId = keyId;
    }

    /// <summary>16 lowercase hex characters, as the catalogue's <c>key_id</c> column holds it.</summary>
    public string KeyId { get; }

    public ReadOnlySpan<byte> DataKey => _data;

    public ReadOnlySpan<byte> IndexKey => _index;

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_data);
        CryptographicOperations.ZeroMemory(_index);
    }
}
