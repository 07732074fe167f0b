// Stands in for DPAPI in the machine scope (015 DpapiSecretProtector) off Windows: AES-GCM under a
// key kept in <folder>/machine.key (owner-only), the entropy as associated data, so a blob opens only
// with this key and the same entropy.
using System.Security.Cryptography;
using Patch.Management.Core.Auth;

namespace Patch.Management.Client.Stubs;

public sealed class SecretProtectorStandIn(string folder) : ISecretProtector
{
    private const int NonceSize = 12, TagSize = 16;

    public byte[] Protect(byte[] plaintext, byte[] entropy)
    {
        var blob = new byte[NonceSize + TagSize + plaintext.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(blob.AsSpan(0, NonceSize), plaintext, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), entropy);
        return blob;
    }

    public byte[] Unprotect(byte[] blob, byte[] entropy)
    {
        if (blob.Length < NonceSize + TagSize) throw new CryptographicException("Not a protected blob.");
        var plaintext = new byte[blob.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), plaintext, entropy);
        return plaintext;
    }

    private byte[] Key()
    {
        var file = Path.Combine(folder, "machine.key");
        if (File.Exists(file)) return File.ReadAllBytes(file);
        Directory.CreateDirectory(folder);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var stream = new FileStream(file, new FileStreamOptions
               {
                   Mode = FileMode.CreateNew, Access = FileAccess.Write,
                   UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
               }))
            stream.Write(key);
        return key;
    }
}
