using Guardian.Core.Helpers;
using Guardian.Core.Secrets;

namespace Guardian.Core;

public static class GuardianEndpoints
{
    public const string DefaultApiHost = "https://api.endpoint-hub.example";
    public const string FallbackApiHost = "https://203.0.113.14";
    public const string DefaultApiPath = "/endpoint/v4ng";
    public const string AwarenessPath = "/api/awareness/v1";

    public const string DefaultProtectHost = "https://api.endpoint-hub.example";
    public const string EsetProtectPath = "/eset";

    public const string DefaultMirrorHost = "https://203.0.113.14";
    public const string FallbackMirrorHost = null;

    public const string ResearchPath = "/support/v4";

    /// <summary>
    /// A configured ApiBaseUrl override wins; otherwise the DNS host is preferred over the fixed
    /// fallback address.
    /// </summary>
    public static string ApiHost(IConfigStore cfg)
        => BaseUrlResolver.ResolveOverride(cfg, "ApiBaseUrl")
           ?? EndpointResolver.PreferDns(DefaultApiHost, FallbackApiHost);

    public static string MirrorHost(IConfigStore cfg)
        => BaseUrlResolver.ResolveOverride(cfg, "EsetUpdatesBaseUrl")
           ?? EndpointResolver.PreferDns(DefaultMirrorHost, FallbackMirrorHost);

    public static string ApiPath(IConfigStore cfg)
        => BaseUrlResolver.ResolvePath(cfg, "ApiBasePath", DefaultApiPath);
}
