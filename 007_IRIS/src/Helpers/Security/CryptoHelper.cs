namespace IRIS.Helpers.Security
{
    using System;
    using System.IO;
    using System.Security.Cryptography;

    public static class CryptoHelper
    {
        /// <summary>
        /// Lower-case hex SHA-256 of the stream, read from its current position to the end.
        /// </summary>
        public static string CalcSHA256HashString(Stream inputStream) => Convert.ToHexStringLower(SHA256.HashData(inputStream));
    }
}
