using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Patch.Management.Core.Auth;

/// <summary>Seals secrets to this machine. <c>entropy</c> binds a blob to its purpose: it only opens with the same.</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] plaintext, byte[] entropy);

    /// <summary>The plaintext; throws <see cref="CryptographicException"/> when the blob does not open.</summary>
    byte[] Unprotect(byte[] blob, byte[] entropy);
}

/// <summary>Windows DPAPI in the machine scope: a blob opens on this machine only.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    public byte[] Protect(byte[] plaintext, byte[] entropy) =>
        ProtectedData.Protect(plaintext, entropy, DataProtectionScope.LocalMachine);

    public byte[] Unprotect(byte[] blob, byte[] entropy) =>
        ProtectedData.Unprotect(blob, entropy, DataProtectionScope.LocalMachine);
}
