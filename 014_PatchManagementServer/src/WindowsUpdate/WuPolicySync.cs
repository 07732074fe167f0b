namespace Patch.Management.Server.WindowsUpdate;

using Microsoft.Extensions.Logging;
using Patch.Management.Core.Licensing;
using Patch.Management.Server.Timing;
using Patch.Management.Core.WindowsUpdate;
using Patch.Management.EFCore.WindowsUpdate;

/// <summary>The server-published policy pull: the agent asks for the policy,
/// presenting the stored etag so an unchanged policy answers <c>304</c>. An
/// accepted policy body is stored verbatim.</summary>
///
/// <remarks>
/// <para>An accepted policy and a <c>304</c> both train the clock offset
/// (server time minus local time); a refused body does not.</para>
///
/// <para>A response is only ever <em>accepted</em> through the
/// <see cref="WuPolicyTrust"/>. Any other status is logged and returned
/// without parsing a body.</para>
/// </remarks>
public sealed class WuPolicySync
{
    readonly WuDbReadyState _ready;
    readonly WuServerState _state;
    readonly IWuApiClient _api;
    readonly WuPolicyTrust _trust;
    readonly TimeProvider _time;
    readonly ILogger<WuPolicySync> _logger;
    readonly PollHints? _hints;
    readonly IPmLicense? _license;

    public WuPolicySync(WuDbReadyState ready, WuServerState state, IWuApiClient api,
        TimeProvider time, ILogger<WuPolicySync> logger)
        : this(ready, state, api, WuPolicyTrust.Default, time, logger)
    {
    }

    public WuPolicySync(WuDbReadyState ready, WuServerState state, IWuApiClient api, WuPolicyTrust trust,
        TimeProvider time, ILogger<WuPolicySync> logger, PollHints? hints = null,
        IPmLicense? license = null)
    {
        _license = license;
        _hints = hints;
        _ready = ready;
        _state = state;
        _api = api;
        _trust = trust ?? WuPolicyTrust.Default;
        _time = time;
        _logger = logger;
    }

    /// <returns>The request outcome, or null when there was nothing to ask yet.</returns>
    public async Task<WuApiStatus?> RunAsync(CancellationToken ct)
    {
        if (!_ready.IsReady)
        {
            _logger.LogDebug("WU policy sync skipped: WU schema not ready");
            return null;
        }

        var have = _state.Policy;
        // The authorize hint names the policy the server has: when it is the
        // stored one there is no document to pick up and the tick is spared.
        if (_hints is not null && _hints.PolicyUnchanged(have?.etag, have?.fetched_at))
        {
            _logger.LogDebug("WU policy sync skipped: the authorize hint names the stored policy {Etag}", have?.etag);
            return WuApiStatus.Skipped;
        }
        var result = await _api.GetPolicyAsync(have?.etag, ct);
        // Local time is taken right after the response arrives, so the offset is not skewed by the
        // request's round trip.
        var localNow = _time.GetUtcNow();

        switch (result.Status)
        {
            case WuApiStatus.Ok:
            {
                var current = _state.Policy;
                // The sequence number is read again here rather than reused from have, so the
                // check runs against the latest stored policy.
                var acceptance = _trust.Accept(result.Body, current?.policy_seq);
                if (!acceptance.Accepted)
                {
                    // Refused, not stored: the stored policy stays in force, and
                    // there is no clock training either.
                    _logger.LogWarning("WU policy refused: {Problem}; the stored policy {Etag} stays",
                        acceptance.Problem, current?.etag);
                    // A refusal counts as a transient error, so the next tick tries again with the
                    // same etag.
                    return WuApiStatus.TransientError;
                }
                // The parse runs on the effective JSON the trust check vouched for, while the raw
                // body is what gets stored below.
                var document = WuPolicyDocument.Parse(acceptance.EffectiveJson);
                if (document is null) return WuApiStatus.TransientError;
                foreach (var dropped in acceptance.Dropped.Take(20))
                    _logger.LogWarning("WU policy {Etag}: left out {Problem}", document.Etag, dropped);
                if (acceptance.Differences.Count > 0)
                    _logger.LogWarning("WU policy {Etag}: the unsigned body differs from the signed envelope in {Members}; the signed values are used",
                        document.Etag, string.Join(", ", acceptance.Differences.Take(20)));
                if (acceptance.UnsignedHalt)
                    _logger.LogWarning("WU policy: took an unsigned global halt");
                // The policy carries an entitlement (or none) in the same body.
                _license?.Offer(
                    PmEntitlementWire.FromBody(result.Body),
                    "wu_policy",
                    document.SiteRef);
                // Offset = cloud − local.
                var cloudNow = document.ServerTime ?? result.ServerDate;
                var offset = OffsetSeconds(cloudNow, localNow);
                await _state.UpdateAsync(p =>
                {
                    p.etag = document.Etag;
                    p.json = result.Body;
                    p.site_ref = document.SiteRef;
                    p.global_disabled = document.GlobalDisabled;
                    p.wu_enabled = document.Enabled;
                    p.phases = document.PhasesJson;
                    p.fetched_at = localNow;
                    // Accepting a policy clears any dormancy the state was holding.
                    p.dormant_until = null;
                    // The accepted envelope's number; without one the stored one stays.
                    if (acceptance.PolicySeq is { } signedSeq)
                        p.policy_seq = Math.Max(signedSeq, p.policy_seq ?? 0);
                    if (offset is { } seconds)
                    {
                        p.cloud_offset_s = seconds;
                        p.offset_measured_at = localNow;
                    }
                }, ct);
                _logger.LogInformation(
                    "WU policy {Etag} stored: enabled={Enabled}, global_disabled={GlobalDisabled}, inventory gate {Gate}",
                    document.Etag, document.Enabled, document.GlobalDisabled,
                    _state.InventoryEnabled ? "open" : "closed");
                break;
            }
            case WuApiStatus.NotModified:
            {
                // A 304 has no body, so only the Date header can train the offset.
                var offset = OffsetSeconds(result.ServerDate, localNow);
                await _state.UpdateAsync(p =>
                {
                    p.fetched_at = localNow;
                    if (offset is { } seconds)
                    {
                        p.cloud_offset_s = seconds;
                        p.offset_measured_at = localNow;
                    }
                }, ct);
                break;
            }
            default:
                _logger.LogDebug("WU policy sync ended with {Status} ({Reason})",
                    result.Status, result.Reason ?? result.HttpStatus?.ToString());
                break;
        }
        return result.Status;
    }

    static int? OffsetSeconds(DateTimeOffset? cloudNow, DateTimeOffset localNow)
    {
        if (cloudNow is null) return null;
        var seconds = (cloudNow.Value - localNow).TotalSeconds;
        // A gap beyond the int range yields null rather than a wrapped value. Otherwise the
        // seconds are rounded, so 2.5 s becomes 2 by banker's rounding.
        return seconds is > int.MaxValue or < int.MinValue ? null : (int)Math.Round(seconds);
    }
}
