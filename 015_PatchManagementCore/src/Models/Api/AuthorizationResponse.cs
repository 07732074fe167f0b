namespace Patch.Management.Core.Models.Api;

/// <summary>
/// The platform's answer to <c>/authorize</c>: the version of the site's LAN keys, and its hints for
/// the WU streams (the etag of the policy it holds for the site, and whether the streams stay silent).
/// </summary>
public class AuthorizationResponse
{
    public int? lan_version { get; set; }
    public string? wu_policy_etag { get; set; }
    public bool wu_stream_off { get; set; }
}
