/*
 * Hashes a stream's contents as a SHA-256 string or as a CRC32 long.
 */
namespace Guardian.Core.Helpers.Security.Hash;

public interface ICryptoHelper
{
    string CalcSHA256HashString(Stream inputStream);
    long CalcCRC32Hash(Stream inputStream);
}
