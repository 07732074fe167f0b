using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Helpers.AssemblyPath;
using Patch.Management.Core.Helpers.File;
using Patch.Management.Core.Json;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// The durable highest-seen seq per site ref — on every accepted envelope only a higher seq (or a replay
/// of the current one) is accepted, and the value must survive an agent restart (a rollback after a
/// restart is the same attack; an in-memory-only guard would not stop it). Stored in
/// json\wu\wu-policy-seq.json below the agent's directory.
/// </summary>
public sealed class WuPolicySeqStore
{
    /// <summary>Bounded by site refs an agent actually sees (a handful); the cap only defends against one compromised site minting unlimited refs.</summary>
    internal const int MaxSites = 32;

    private readonly ILogger<WuPolicySeqStore> _logger;

    /// <summary>
    /// Production stores below the agent's directory in json\wu; the internal constructor lets
    /// another directory be supplied.
    /// </summary>
    public WuPolicySeqStore(IAssemblyPathHelper assemblyPath, ILogger<WuPolicySeqStore> logger)
        : this(Path.Combine(assemblyPath.GetAssemblyDirectoryPath(), "json", "wu"), logger)
    {
    }

    internal WuPolicySeqStore(string directory, ILogger<WuPolicySeqStore> logger)
    {
        Directory = directory;
        FilePath = Path.Combine(directory, "wu-policy-seq.json");
        _logger = logger;
    }

    public string Directory { get; }
    public string FilePath { get; }

    /// <summary>
    /// One lock serializes read-modify-write on the file within this instance; separate instances
    /// on the same path are not coordinated.
    /// </summary>
    private readonly object _gate = new object();

    /// <summary>-1 while the site was never seen.</summary>
    public long Highest(string siteRef)
    {
        lock (_gate)
        {
            // A null ref and a ref never stored both give -1, so any seq of 0 or more counts as
            // advancing.
            return siteRef is not null && Read().Sites.TryGetValue(siteRef, out var seq) ? seq : -1;
        }
    }

    /// <summary>
    /// Accepts only strictly advancing seqs (a verified replay of the current policy still returns
    /// true for the idempotence reply). Returns false for an older seq — the envelope
    /// then carries no proof of freshness and the caller ignores it instead of trusting it.
    /// </summary>
    public bool Raise(string siteRef, long seq, string? keep = null)
    {
        // The Highest guard already refused unknown refs; without one there is nothing to persist.
        if (siteRef is null)
            return true;

        lock (_gate)
        {
            var stored = Read();
            // An equal seq returns true without writing; a lower one returns false and leaves the
            // file untouched.
            if (stored.Sites.TryGetValue(siteRef, out var current) && current >= seq)
                return current == seq; // replay of the current policy: known state, nothing to write

            // The new seq is written before pruning, so the count includes it; the raised ref and
            // keep are never pruned.
            stored.Sites[siteRef] = seq;
            // Evicts the lowest-seq other refs until at most MaxSites remain. For example, with 33
            // entries after the insert, the single lowest is removed.
            foreach (var old in stored.Sites.Where(e => e.Key != siteRef && e.Key != keep)
                                            .OrderBy(e => e.Value)
                                            .Take(Math.Max(0, stored.Sites.Count - MaxSites))
                                            .Select(e => e.Key).ToList())
                stored.Sites.Remove(old);

            // The file is only written when a seq actually advances.
            WuProtectedFolder.Ensure(Directory);
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(stored, JsonOptions.Default));
            return true;
        }
    }

    private Stored Read()
    {
        var result = AtomicFile.Read(FilePath, t => JsonSerializer.Deserialize<Stored>(t, JsonOptions.Default));
        if (result.Status == AtomicReadStatus.Ok && result.Value is not null)
        {
            // The dictionary is rebuilt with ordinal comparison, and a null "sites" becomes empty,
            // so lookups do not depend on how it was deserialized.
            result.Value.Sites = new Dictionary<string, long>(
                result.Value.Sites ?? new Dictionary<string, long>(), StringComparer.Ordinal);
            return result.Value;
        }

        // Missing is the normal first start; a broken file is replaced by the next write — the fail-open guard (first seen seq) is the stated behaviour until then.
        if (result.Status != AtomicReadStatus.Missing)
            _logger.LogWarning(
                "WU policy sequence file {Path} could not be read ({Status}); the next verified envelopes set it again",
                FilePath, result.Status);
        // A missing or unreadable file reads as empty, so every site then reports -1 until the
        // next successful Raise.
        return new Stored { Sites = new Dictionary<string, long>(StringComparer.Ordinal) };
    }

    private sealed class Stored
    {
        [JsonPropertyName("sites")] public Dictionary<string, long> Sites { get; set; } = new();
    }
}
