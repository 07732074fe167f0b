// Stand-in for Authenticode (Core AuthenticodeVerifier, WinVerifyTrust) on Linux, where no
// signature check is possible: every file answers NotSupported, so an unsigned (development) build
// runs the WU self-check in safe mode and a build that requires signatures fails it.
using Patch.Management.Core.Helpers.Security.Authenticode;

namespace PatchManagement.Server.Stubs;

public sealed class NoAuthenticodeVerifier : IAuthenticodeVerifier
{
    public SignatureResult Verify(string? path, string? expectedSha256, SignerPolicy policy) =>
        new(SignatureStatus.NotSupported, Detail: "no Authenticode off Windows");
}
