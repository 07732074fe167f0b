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
    /// <summary>The signature does not verify, its chain is not trusted or revoked, or the policy refuses the signer.</summary>
    Untrusted,
    /// <summary>The file's content is not the expected one.</summary>
    HashMismatch,
    NotFound,
    /// <summary>No check is possible on this system.</summary>
    NotSupported
}

/// <summary>Who signed a file.</summary>
public sealed record SignerInfo(string Subject, string? Organization, string Thumbprint, string? RootThumbprint);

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

/// <summary>
/// Which signers a kind of file may come from: a signature valid under the system's trusted roots,
/// and, when the lists are not empty, a signer of one of <see cref="Organizations"/> and a chain to one of
/// <see cref="RootThumbprints"/>.
/// </summary>
public sealed class SignerPolicy
{
    public SignerPolicy(string name, IReadOnlyList<string>? organizations = null, IReadOnlyList<string>? rootThumbprints = null)
    {
        Name = name;
        Organizations = organizations ?? [];
        RootThumbprints = rootThumbprints ?? [];
    }

    public string Name { get; }
    public IReadOnlyList<string> Organizations { get; }
    public IReadOnlyList<string> RootThumbprints { get; }

    /// <summary>Null when <paramref name="signer"/> is acceptable, else why not.</summary>
    public string? Refusal(SignerInfo signer)
    {
        if (Organizations.Count > 0 && !Organizations.Contains(signer.Organization ?? string.Empty, StringComparer.Ordinal))
            return $"signer {signer.Organization ?? signer.Subject} is not allowed by {Name}";
        if (RootThumbprints.Count > 0 && !RootThumbprints.Contains(signer.RootThumbprint ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            return $"root {signer.RootThumbprint ?? "unknown"} is not pinned by {Name}";
        return null;
    }
}

public static class SignerPolicies
{
    /// <summary>
    /// Installers and programs the agent runs from packages, and the agent's own files: any signer
    /// whose signature is valid and chains to a root the system trusts, not revoked.
    /// </summary>
    public static readonly SignerPolicy AgentPackages = new("agent-packages");
}
