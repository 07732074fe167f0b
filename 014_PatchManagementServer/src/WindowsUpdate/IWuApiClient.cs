using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>The WU cloud routes, each call passing the plane's gates first.</summary>
public interface IWuApiClient
{
    /// <summary><c>GET /wu/policy</c>; with an etag the cloud may answer "not modified".</summary>
    Task<WuApiResult> GetPolicyAsync(string? etag, CancellationToken ct);

    Task<WuApiResult> PostInventoryAsync(WuCloudInventoryRequest request, CancellationToken ct);

    Task<WuApiResult> PostContentStateAsync(WuContentStateRequest request, CancellationToken ct);

    Task<WuApiResult> PostEventsAsync(WuEventsRequest request, CancellationToken ct);
}

/// <summary>How a WU cloud call ended.</summary>
public enum WuApiStatus
{
    /// <summary>2xx with a JSON object body.</summary>
    Ok,
    /// <summary>304: what the server holds is current.</summary>
    NotModified,
    /// <summary>Not sent: a gate of the plane is closed (authorization, capability, hint, dormancy, credentials).</summary>
    Skipped,
    /// <summary>The cloud does not serve the route (404, 409, a body that is not a JSON object).</summary>
    NotCapable,
    /// <summary>401/403: the credential or the address is wrong.</summary>
    Unauthorized,
    /// <summary>429/503: the stream tries again later.</summary>
    RetryAfter,
    /// <summary>413/422: the cloud refused this body.</summary>
    Rejected,
    /// <summary>No answer, or another error status.</summary>
    TransientError,
}
