using System.IO.Hashing;
using System.Security.Cryptography;

namespace Patch.Management.Core.Helpers.Security.Hash;

/// <summary>Both hashes read the stream to its end and leave it there.</summary>
public class CryptoHelper : ICryptoHelper
{
    public async Task<string> CalcSHA256HashStringAsync(Stream inputStream, CancellationToken ct = default) =>
        Convert.ToHexStringLower(await SHA256.HashDataAsync(inputStream, ct));

    /// <summary>The common CRC-32 (the one zip files use), as an unsigned value.</summary>
    public long CalcCRC32Hash(Stream inputStream)
    {
        var crc = new Crc32();
        crc.Append(inputStream);
        return crc.GetCurrentHashAsUInt32();
    }
}
