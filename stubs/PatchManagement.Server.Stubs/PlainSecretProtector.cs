// Stand-in for DPAPI (Core DpapiSecretProtector, machine scope) on Linux: nothing is encrypted; a
// blob is the SHA-256 of its purpose followed by the data, so it opens only under the same purpose.
// The folder that holds the blobs is owner-only (OwnerOnlyFolderSecurity).
using System.Security.Cryptography;
using Patch.Management.Core.Auth;

namespace PatchManagement.Server.Stubs;

public sealed class PlainSecretProtector : ISecretProtector
{
    public byte[] Protect(byte[] plaintext, byte[] entropy) => [.. SHA256.HashData(entropy), .. plaintext];

    public byte[] Unprotect(byte[] blob, byte[] entropy)
    {
        if (blob.Length < 32 || !CryptographicOperations.FixedTimeEquals(blob.AsSpan(0, 32), SHA256.HashData(entropy)))
            throw new CryptographicException("The blob was not sealed for this purpose.");
        return blob[32..];
    }
}
