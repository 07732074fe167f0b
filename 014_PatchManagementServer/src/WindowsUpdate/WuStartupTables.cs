using System.Security.Cryptography;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// Compares the hashes of the root certificates pinned in Core's policy trust store
/// (<see cref="WuPolicyTrustStore.Pinned"/>) with the fingerprint compiled into the server.
/// An empty list of pinned roots never matches.
/// </summary>
internal static class WuStartupTables
{
    internal static bool Matches(WuPolicyTrustStore store)
    {
        // There is one expected hash, so exactly one pinned root must be present.
        var fingerprint = new List<byte[]> { Table() };
        var pinned = store.RootCertificates().Select(SHA256.HashData).ToList();

        // An empty list or any extra root fails here.
        if (pinned.Count != fingerprint.Count) { return false; }

        var covered = true;
        foreach (var hash in pinned)
        {
            var found = false;
            // Every pair is compared without exiting early, so the timing does not depend on where
            // a match is.
            foreach (var expected in fingerprint) { found |= CryptographicOperations.FixedTimeEquals(hash, expected); }
            covered &= found;
        }
        return covered;
    }

    /// <summary>Rebuilds the pinned table from its split parts and key.</summary>
    internal static byte[] Table()
    {
        // The parts fill the 32-byte table at the offsets in Layout: 0–10, 11–20, 21–31.
        var table = Third();
        Merge(table, 11, Second());
        Merge(table, 0, First());

        var key = Key();
        // The key is applied in reverse: byte i uses key[31 - i], so the key must be at least as
        // long as the table.
        for (var i = 0; i < table.Length; i++) { table[i] ^= key[key.Length - 1 - i]; }
        return table;
    }

    static void Merge(byte[] table, int at, byte[] part) => Buffer.BlockCopy(part, 0, table, at, part.Length);

    static byte[] Third()
    {
        var table = new byte[32];
        Merge(table, 21, [169, 217, 76, 116, 59, 171, 9, 142, 62, 60, 81]);
        return table;
    }

    // Placeholder key: 32 bytes.
    internal static byte[] Key() => new byte[32];

    static byte[] First() => [80, 182, 57, 137, 160, 239, 206, 134, 16, 156, 102];

    static byte[] Second() => [20, 35, 94, 94, 106, 131, 162, 200, 234, 56];

    /// <summary>Offset and size of each of the three parts in the table.</summary>
    internal static readonly (int At, int Size)[] Layout = [(0, 11), (11, 10), (21, 11)];
}
