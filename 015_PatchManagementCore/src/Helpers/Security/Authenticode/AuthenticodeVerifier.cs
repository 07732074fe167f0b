using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Patch.Management.Core.Helpers.Security.Authenticode;

/// <summary>Authenticode through Windows' WinVerifyTrust (the generic verify action, whole chain checked for revocation).</summary>
[SupportedOSPlatform("windows")]
public sealed class AuthenticodeVerifier : IAuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint UiNone = 2, RevokeWholeChain = 1, ChoiceFile = 1, StateVerify = 1, StateClose = 2;
    private const uint RevocationCheckChainExcludeRoot = 0x80;
    private const int NoSignature = unchecked((int)0x800B0100);
    private const int SubjectFormUnknown = unchecked((int)0x800B0003);
    private const int ProviderUnknown = unchecked((int)0x800B0001);

    public SignatureResult Verify(string? path, string? expectedSha256, SignerPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return new SignatureResult(SignatureStatus.NotFound, Detail: path);
        if (!string.IsNullOrEmpty(expectedSha256))
        {
            using var stream = System.IO.File.OpenRead(path);
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                return new SignatureResult(SignatureStatus.HashMismatch, Detail: actual.ToLowerInvariant());
        }

        var trust = WinVerifyTrustFile(path);
        if (trust is NoSignature or SubjectFormUnknown or ProviderUnknown)
            return new SignatureResult(SignatureStatus.Unsigned);
        if (trust != 0)
            return new SignatureResult(SignatureStatus.Untrusted, Detail: $"WinVerifyTrust 0x{trust:X8}");

        SignerInfo signer;
        try
        {
#pragma warning disable SYSLIB0057 // the signer of a signed file, not a certificate file
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(certificate);
            var root = chain.ChainElements.Count > 0 ? chain.ChainElements[^1].Certificate.Thumbprint : null;
            signer = new SignerInfo(Organization(certificate.SubjectName), root);
        }
        catch (CryptographicException e)
        {
            return new SignatureResult(SignatureStatus.Untrusted, Detail: e.Message);
        }
        return new SignatureResult(SignatureStatus.Verified, signer);
    }

    // The organization (O=) of a distinguished name.
    private static string? Organization(X500DistinguishedName name) =>
        name.EnumerateRelativeDistinguishedNames()
            .FirstOrDefault(n => n.GetSingleElementType().Value == "2.5.4.10")?.GetSingleElementValue();

    private static int WinVerifyTrustFile(string path)
    {
        var filePath = Marshal.StringToHGlobalUni(path);
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        var data = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
        try
        {
            Marshal.StructureToPtr(new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = filePath
            }, fileInfo, false);
            var trustData = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = UiNone,
                fdwRevocationChecks = RevokeWholeChain,
                dwUnionChoice = ChoiceFile,
                pFile = fileInfo,
                dwStateAction = StateVerify,
                dwProvFlags = RevocationCheckChainExcludeRoot
            };
            Marshal.StructureToPtr(trustData, data, false);
            var result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, data);
            // The state the verify left open is closed with the same data.
            trustData = Marshal.PtrToStructure<WinTrustData>(data);
            trustData.dwStateAction = StateClose;
            Marshal.StructureToPtr(trustData, data, true);
            WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, data);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(data);
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(filePath);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
