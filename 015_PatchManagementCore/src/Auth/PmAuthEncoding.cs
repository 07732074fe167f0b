using System.Buffers.Text;
using System.Security.Cryptography;

namespace Patch.Management.Core.Auth;

/// <summary>Text forms of the LAN authentication: nonces, keys and ids.</summary>
public static class PmAuthEncoding
{
    /// <summary>A fresh random nonce: 16 bytes as unpadded base64url (22 characters).</summary>
    public static string NewNonce() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

    /// <summary>True for a nonce as <see cref="NewNonce"/> writes them (16 to 64 base64url characters).</summary>
    public static bool IsNonce(string? text) =>
        text is { Length: >= 16 and <= 64 } && text.All(IsBase64UrlChar);

    /// <summary>True for a UUID in its 36-character hyphenated form.</summary>
    public static bool IsUuid(string? text) =>
        text is { Length: 36 } && Guid.TryParseExact(text, "D", out _);

    /// <summary>Bytes of unpadded base64url text, or null when it is not such text.</summary>
    public static byte[]? FromBase64Url(string? text)
    {
        if (string.IsNullOrEmpty(text) || !text.All(IsBase64UrlChar)) return null;
        try { return Base64Url.DecodeFromChars(text); }
        catch (FormatException) { return null; }
    }

    public static string ToBase64Url(ReadOnlySpan<byte> bytes) => Base64Url.EncodeToString(bytes);

    private static bool IsBase64UrlChar(char c) =>
        c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_';
}
