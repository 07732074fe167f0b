using System.Text.Json;
using System.Text.Json.Nodes;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>What the trust check made of a policy body.</summary>
public sealed class WuPolicyAcceptance
{
    public bool Accepted { get; init; }
    /// <summary>Why the body was refused.</summary>
    public string? Problem { get; init; }
    /// <summary>The policy to use: the signed members, and of the unsigned body only what may stand unsigned.</summary>
    public string? EffectiveJson { get; init; }
    /// <summary>Members of the body left out because the envelope does not sign them.</summary>
    public IReadOnlyList<string> Dropped { get; init; } = [];
    /// <summary>Members where the body says something else than the signed envelope.</summary>
    public IReadOnlyList<string> Differences { get; init; } = [];
    /// <summary>The body's global halt was taken although the envelope does not sign it.</summary>
    public bool UnsignedHalt { get; init; }
    /// <summary>The signed envelope's sequence number; null for an unsigned policy.</summary>
    public long? PolicySeq { get; init; }
}

/// <summary>
/// The PM server's check of a policy body from the cloud. The body carries its signed envelope
/// (<c>envelope</c>, <c>envelope_sig</c>, <c>key_id</c>, <c>signer_cert</c>); with a pinned store the
/// envelope must verify and must not go back in sequence, and the policy used is the signed one.
/// A global halt is the one thing taken unsigned: it only stops work.
/// </summary>
public sealed class WuPolicyTrust
{
    private static readonly HashSet<string> Transport = new(StringComparer.Ordinal) { "envelope", "envelope_sig", "key_id", "signer_cert" };

    /// <summary>Members that name or time the answer and may come from the unsigned body.</summary>
    private static readonly HashSet<string> Informational = new(StringComparer.Ordinal) { "server_time", "policy_etag", "site_ref" };

    private readonly WuPolicyTrustStore _store;

    public WuPolicyTrust(WuPolicyTrustStore store) => _store = store ?? throw new ArgumentNullException(nameof(store));

    /// <summary>The check against the pinned store.</summary>
    public static WuPolicyTrust Default { get; } = new(WuPolicyTrustStore.Pinned);

    /// <param name="body">The policy body as the cloud sent it.</param>
    /// <param name="currentSeq">The sequence number of the stored policy; a lower signed one is refused.</param>
    public WuPolicyAcceptance Accept(string? body, long? currentSeq)
    {
        JsonObject? root;
        try { root = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { root = null; }
        if (root is null) return Refused("not_a_json_object");

        var check = WuPolicyEnvelopeVerifier.Verify(_store, Text(root, "envelope"), Text(root, "envelope_sig"), Text(root, "key_id"),
            Text(root, "signer_cert"), DateTimeOffset.UtcNow);
        var halt = root["global_disabled"] is JsonValue value && value.GetValueKind() == JsonValueKind.True;
        switch (check.Status)
        {
            case WuEnvelopeStatus.AbsentAllowed:
                return new WuPolicyAcceptance { Accepted = true, EffectiveJson = body };
            case WuEnvelopeStatus.AbsentPinned:
                return halt ? Effective(root, new JsonObject(), unsignedHalt: true, seq: null) : Refused("unsigned");
            case WuEnvelopeStatus.Rejected:
                return Refused(check.Problem ?? "rejected");
        }

        var envelope = check.Envelope!;
        if (currentSeq is { } current && envelope.PolicySeq < current)
            return Refused($"seq_rollback ({envelope.PolicySeq} < {current})");
        var signed = (JsonObject)JsonNode.Parse(Text(root, "envelope")!)!;
        return Effective(root, signed, unsignedHalt: halt && !envelope.GlobalDisabled, seq: envelope.PolicySeq);
    }

    private static WuPolicyAcceptance Effective(JsonObject body, JsonObject signed, bool unsignedHalt, long? seq)
    {
        var effective = new JsonObject();
        var differences = new List<string>();
        var dropped = new List<string>();
        foreach (var (name, value) in signed)
        {
            effective[name] = value?.DeepClone();
            if (body.TryGetPropertyValue(name, out var unsigned) && !Transport.Contains(name) && !JsonNode.DeepEquals(unsigned, value))
                differences.Add(name);
        }
        foreach (var (name, value) in body)
        {
            if (Transport.Contains(name) || effective.ContainsKey(name) || (unsignedHalt && name == "global_disabled")) continue;
            if (Informational.Contains(name)) effective[name] = value?.DeepClone();
            else dropped.Add(name + ": not signed");
        }
        if (unsignedHalt) effective["global_disabled"] = true;
        return new WuPolicyAcceptance
        {
            Accepted = true,
            EffectiveJson = effective.ToJsonString(),
            Dropped = dropped,
            Differences = differences,
            UnsignedHalt = unsignedHalt,
            PolicySeq = seq,
        };
    }

    private static WuPolicyAcceptance Refused(string problem) => new() { Accepted = false, Problem = problem };

    private static string? Text(JsonObject root, string name) =>
        root[name] is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;
}
