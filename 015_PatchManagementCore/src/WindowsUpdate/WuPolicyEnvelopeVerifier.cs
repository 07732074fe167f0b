using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>How the check of a policy envelope ended.</summary>
public enum WuEnvelopeStatus
{
    /// <summary>The envelope is signed by a certificate that chains to a pinned root, and reads.</summary>
    Verified,
    /// <summary>No envelope, and none is required (nothing is pinned).</summary>
    AbsentAllowed,
    /// <summary>No envelope where one is required.</summary>
    AbsentPinned,
    /// <summary>An envelope that failed; <see cref="WuEnvelopeCheck.Problem"/> says where.</summary>
    Rejected,
}

public sealed class WuEnvelopeCheck
{
    public WuEnvelopeStatus Status { get; init; }
    public string? Problem { get; init; }
    /// <summary>Only with <see cref="WuEnvelopeStatus.Verified"/>.</summary>
    public WuPolicyEnvelope? Envelope { get; init; }
}

/// <summary>
/// Verifies a policy envelope: the signer certificate (Base64 DER) must chain to one of the store's
/// pinned roots and be valid now, the key id must be the certificate's SHA-256, and the signature
/// (Base64; ECDSA P1363 or RSA PKCS#1, SHA-256) must cover the envelope's UTF-8 bytes. Without
/// pinned roots nothing is verified and the answer stays unsigned.
/// </summary>
public static class WuPolicyEnvelopeVerifier
{
    public static WuEnvelopeCheck Verify(WuPolicyTrustStore trust, string? envelope, string? signature, string? keyId,
        string? signerCert, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(trust);
        if (string.IsNullOrWhiteSpace(envelope))
            return new WuEnvelopeCheck { Status = trust.IsPinned ? WuEnvelopeStatus.AbsentPinned : WuEnvelopeStatus.AbsentAllowed };
        if (!trust.IsPinned) return new WuEnvelopeCheck { Status = WuEnvelopeStatus.AbsentAllowed };
        if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(signerCert))
            return Rejected("signature_missing");

        byte[] certBytes, signatureBytes;
        try
        {
            certBytes = Convert.FromBase64String(signerCert);
            signatureBytes = Convert.FromBase64String(signature);
        }
        catch (FormatException)
        {
            return Rejected("signature_encoding");
        }
        if (!string.Equals(keyId.Trim(), Convert.ToHexStringLower(SHA256.HashData(certBytes)), StringComparison.OrdinalIgnoreCase))
            return Rejected("key_id");

        using var signer = Load(certBytes);
        if (signer is null) return Rejected("signer_cert");
        if (!Chains(signer, trust, now)) return Rejected("untrusted_signer");
        if (!SignatureHolds(signer, Encoding.UTF8.GetBytes(envelope), signatureBytes)) return Rejected("bad_signature");

        var parsed = WuPolicyEnvelope.Parse(envelope);
        if (parsed is null) return Rejected("envelope_unreadable");
        if (parsed.ExpiresAt <= now) return Rejected("envelope_expired");
        return new WuEnvelopeCheck { Status = WuEnvelopeStatus.Verified, Envelope = parsed };
    }

    private static WuEnvelopeCheck Rejected(string problem) => new() { Status = WuEnvelopeStatus.Rejected, Problem = problem };

    private static X509Certificate2? Load(byte[] der)
    {
        try { return X509CertificateLoader.LoadCertificate(der); }
        catch (CryptographicException) { return null; }
    }

    /// <summary>The chain is built against the pinned roots alone, at <paramref name="now"/>; revocation is not asked (the host may be offline).</summary>
    private static bool Chains(X509Certificate2 signer, WuPolicyTrustStore trust, DateTimeOffset now)
    {
        var roots = new List<X509Certificate2>();
        try
        {
            foreach (var der in trust.RootCertificates())
            {
                if (Load(der) is { } root) roots.Add(root);
            }
            if (roots.Count == 0) return false;
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(roots.ToArray());
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationTime = now.UtcDateTime;
            return chain.Build(signer);
        }
        finally
        {
            foreach (var root in roots) root.Dispose();
        }
    }

    private static bool SignatureHolds(X509Certificate2 signer, byte[] data, byte[] signature)
    {
        try
        {
            using var ecdsa = signer.GetECDsaPublicKey();
            if (ecdsa is not null) return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
            using var rsa = signer.GetRSAPublicKey();
            return rsa is not null && rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
