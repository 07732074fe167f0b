// Stands in for Authenticode (015 AuthenticodeVerifier: WinVerifyTrust) off Windows, where no file's
// signature can be checked: every existing file is NotSupported, so a package that requires a
// signature does not run its installers.
using Patch.Management.Core.Helpers.Security.Authenticode;

namespace Patch.Management.Client.Stubs;

public sealed class AuthenticodeStandIn : IAuthenticodeVerifier
{
    public SignatureResult Verify(string? path, string? expectedSha256, SignerPolicy policy) =>
        string.IsNullOrEmpty(path) || !File.Exists(path)
            ? new SignatureResult(SignatureStatus.NotFound, Detail: path)
            : new SignatureResult(SignatureStatus.NotSupported, Detail: "no Authenticode off Windows");
}
