using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Patch.Management.Core.Capabilities;
using Patch.Management.Core.Helpers.Endpoint;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// Writes the <c>AlbetroPmWu</c>/<c>AlbetroPmCapabilities</c> headers. Writing them here — in a
/// result filter that always runs after the action — guarantees they ride <em>every</em> response.
/// </summary>
public sealed class WuResponseHeadersFilter : IAlwaysRunResultFilter
{
    private readonly ICapabilityProvider _capabilities;

    public WuResponseHeadersFilter(ICapabilityProvider capabilities)
    {
        _capabilities = capabilities;
    }

    /// <summary>
    /// Runs before the result is written, while headers can still be set; because the filter is
    /// always-run, error and short-circuit results get the headers too.
    /// </summary>
    public void OnResultExecuting(ResultExecutingContext context)
    {
        var headers = context.HttpContext.Response.Headers;
        headers["AlbetroPmWu"] = "1";
        // The false argument is passed as shown; the header text comes from PmBackendRouting, not
        // from the provider alone.
        headers["AlbetroPmCapabilities"] = PmBackendRouting.LanCapabilitiesHeader(_capabilities.HeaderValue, false);
    }

    public void OnResultExecuted(ResultExecutedContext context) { }
}
