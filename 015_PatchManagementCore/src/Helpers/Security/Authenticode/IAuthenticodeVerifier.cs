namespace Patch.Management.Core.Helpers.Security.Authenticode;

/// <summary>Checks the Authenticode signature of a file against a signer policy.</summary>
public interface IAuthenticodeVerifier
{
    /// <summary>
    /// Whether <paramref name="path"/> carries a valid signature that <paramref name="policy"/> accepts.
    /// When <paramref name="expectedSha256"/> is given (hex), the file must also have that content.
    /// </summary>
    SignatureResult Verify(string? path, string? expectedSha256, SignerPolicy policy);
}

public enum SignatureStatus
{
    Verified,
    /// <summary>The file carries no signature.</summary>
    Unsigned,
    /// <summary>The signature does not verify, or its chain is not trusted or revoked.</summary>
    Untrusted,
    /// <summary>The file's content is not the expected one.</summary>
    HashMismatch,
    NotFound,
    /// <summary>No check is possible on this system.</summary>
    NotSupported
}

/// <summary>Who signed a file: the signer's organization and the root its chain ends in.</summary>
public sealed record SignerInfo(string? Organization, string? RootThumbprint);

/// <summary>The outcome of a signature check; <see cref="ToString"/> gives its code and detail for logs.</summary>
public sealed record SignatureResult(SignatureStatus Status, SignerInfo? Signer = null, string? Detail = null)
{
    public bool Verified => Status == SignatureStatus.Verified;

    public override string ToString()
    {
        var code = Status switch
        {
            SignatureStatus.Verified => "verified",
            SignatureStatus.Unsigned => "unsigned",
            SignatureStatus.Untrusted => "untrusted",
            SignatureStatus.HashMismatch => "hash_mismatch",
            SignatureStatus.NotFound => "not_found",
            _ => "not_supported"
        };
        return Detail is null ? code : code + " (" + Detail + ")";
    }
}

/// <summary>Which signers a kind of file may come from.</summary>
public sealed class SignerPolicy;

public static class SignerPolicies
{
    /// <summary>
    /// Installers and programs the agent runs from packages, and the agent's own files: any signer
    /// whose signature is valid and chains to a root the system trusts, not revoked.
    /// </summary>
    public static readonly SignerPolicy AgentPackages = new();
}
