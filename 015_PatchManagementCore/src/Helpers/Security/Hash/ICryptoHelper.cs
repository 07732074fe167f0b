namespace Patch.Management.Core.Helpers.Security.Hash;

/// <summary>
/// Hashes of a stream, read from its current position to its end. CRC-32 is returned in a long so
/// the full unsigned range stays non-negative.
/// </summary>
public interface ICryptoHelper
{
    /// <summary>SHA-256 as lower-case hex.</summary>
    Task<string> CalcSHA256HashStringAsync(Stream inputStream, CancellationToken ct = default);

    long CalcCRC32Hash(Stream inputStream);
}
