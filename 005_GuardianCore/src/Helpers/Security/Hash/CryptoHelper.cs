using System.IO.Hashing;
using System.Security.Cryptography;

namespace Guardian.Core.Helpers.Security.Hash;

/// <summary>
/// Both hashes read the stream from its current position to its end and leave it there.
/// </summary>
public class CryptoHelper : ICryptoHelper
{
    /// <summary>Lower-case hex, as the other SHA-256 checks of the product write it; callers compare it case-sensitively.</summary>
    public string CalcSHA256HashString(Stream inputStream) => Convert.ToHexStringLower(SHA256.HashData(inputStream));

    /// <summary>The common CRC-32 (the one zip files use), as an unsigned value.</summary>
    public long CalcCRC32Hash(Stream inputStream)
    {
        var crc = new Crc32();
        crc.Append(inputStream);
        return crc.GetCurrentHashAsUInt32();
    }
}
