using Patch.Management.Core.WindowsUpdate;
using Patch.Management.EFCore.WindowsUpdate;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// The WU policy row (<see cref="WuPolicy"/>) as the WU jobs share it: read from the WU store once
/// the WU schema is ready, and written through. <see cref="Document"/> is the stored policy as the
/// trust check vouches for it.
/// </summary>
public sealed class WuServerState(IWuPolicyRepository policies, WuDbReadyState ready, WuPolicyTrust trust)
{
    private readonly object _gate = new();
    private readonly SemaphoreSlim _write = new(1, 1);
    private (WuPolicy? Policy, WuPolicyDocument? Document)? _loaded;

    /// <summary>The stored row; null before the WU schema is ready or while there is none.</summary>
    public WuPolicy? Policy => Loaded().Policy;

    public WuPolicyDocument? Document => Loaded().Document;

    /// <summary>Until when the cloud streams pause (a route the cloud does not serve).</summary>
    public DateTimeOffset? DormantUntil => Policy?.dormant_until;

    /// <summary>The hosts' inventories may go to the cloud: WU on for the site, not halted, and the inventory phase on.</summary>
    public bool InventoryEnabled =>
        Policy is { wu_enabled: true, global_disabled: false } policy && WuPolicyDocument.InventoryPhaseOn(policy.phases);

    /// <summary>Changes the stored row (a new one when there is none) and keeps what was stored.</summary>
    public async Task UpdateAsync(Action<WuPolicy> change, CancellationToken ct)
    {
        await _write.WaitAsync(ct);
        try
        {
            // A fresh copy is changed, so readers see the old row or the stored one, never half a change.
            var row = await policies.LoadAsync(ct) ?? new WuPolicy();
            change(row);
            await policies.SaveAsync(row, ct);
            lock (_gate) _loaded = (row, Parse(row));
        }
        finally
        {
            _write.Release();
        }
    }

    private (WuPolicy? Policy, WuPolicyDocument? Document) Loaded()
    {
        lock (_gate)
        {
            if (_loaded is { } loaded) return loaded;
            if (!ready.IsReady) return (null, null);
        }
        var row = policies.LoadAsync().GetAwaiter().GetResult();
        lock (_gate) return _loaded ??= (row, Parse(row));
    }

    private WuPolicyDocument? Parse(WuPolicy? row) =>
        row?.json is { } json && trust.Accept(json, null) is { Accepted: true } accepted
            ? WuPolicyDocument.Parse(accepted.EffectiveJson) : null;
}
