namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// What the platform's last authorize answer said about the WU streams: the etag of the policy it
/// holds for this site, and whether the WU streams are switched off. The WU jobs skip work the
/// hints make pointless.
/// </summary>
public sealed class PollHints
{
    private readonly object _gate = new();
    private string? _policyEtag;
    private bool _wuStreamOff;

    /// <summary>The platform asked that the WU streams stay silent.</summary>
    public bool WuStreamOff { get { lock (_gate) return _wuStreamOff; } }

    /// <summary>Stores the hints of an authorize answer; an answer without them clears them.</summary>
    public void Update(string? policyEtag, bool wuStreamOff)
    {
        lock (_gate)
        {
            _policyEtag = string.IsNullOrWhiteSpace(policyEtag) ? null : policyEtag;
            _wuStreamOff = wuStreamOff;
        }
    }

    /// <summary>True when a policy was fetched and the hint names exactly its etag.</summary>
    public bool PolicyUnchanged(string? etag, DateTimeOffset? fetchedAt)
    {
        lock (_gate) return fetchedAt is not null && etag is not null && string.Equals(_policyEtag, etag, StringComparison.Ordinal);
    }
}
