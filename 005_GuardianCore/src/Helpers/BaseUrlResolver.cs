using Guardian.Core.Secrets;

namespace Guardian.Core.Helpers;

/// <summary>
/// Resolves the effective base URL for the shore API.
/// </summary>
public static class BaseUrlResolver
{
    /// <summary>Legacy compatibility wrapper with a null fallback.</summary>
    public static string? ResolveOverride(IConfigStore config, string registryKey)
    {
        // A null default means a missing or invalid value comes back as null.
        return Resolve(config, registryKey, defaultUrl: null);
    }

    /// <summary>
    /// Reads <paramref name="registryKey"/> from <paramref name="config"/>.
    /// Returns the trimmed value only when it is a non-empty absolute
    /// http/https URI; otherwise <paramref name="defaultUrl"/>.
    ///
    /// <list type="bullet">
    ///   <item>Empty or whitespace-only value returns fallback.</item>
    ///   <item>Existing value gets all trailing '/' trimmed; an all-slash
    ///         value ("///") trims to empty and returns fallback.</item>
    ///   <item>Values that are not absolute or use non-http/https schemes
    ///         return fallback unchanged.</item>
    /// </list>
    /// </summary>
    public static string? Resolve(IConfigStore config, string registryKey, string? defaultUrl)
    {
        // A null store or blank key never reaches config.Get.
        if (config == null || string.IsNullOrWhiteSpace(registryKey))
        {
            return defaultUrl;
        }

        string? raw;
        try
        {
            raw = config.Get(registryKey);
        }
        catch
        {
            return defaultUrl;
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultUrl;
        }

        var trimmed = raw.Trim().TrimEnd('/');
        if (!System.Uri.TryCreate(trimmed, System.UriKind.Absolute, out var parsed))
        {
            return defaultUrl;
        }

        // Rejects schemes such as ftp or file even when the URI is absolute.
        if (parsed.Scheme != System.Uri.UriSchemeHttp && parsed.Scheme != System.Uri.UriSchemeHttps)
        {
            return defaultUrl;
        }

        return trimmed;
    }

    /// <summary>
    /// Resolve an absolute-path override read from config. Returns
    /// <paramref name="defaultPath"/> when the value is absent, empty, or
    /// does not start with '/'. Callers combine the result with a
    /// separately-resolved base URL.
    /// </summary>
    public static string? ResolvePath(IConfigStore config, string registryKey, string? defaultPath)
    {
        if (config == null || string.IsNullOrWhiteSpace(registryKey))
        {
            return defaultPath;
        }

        string? raw;
        try
        {
            raw = config.Get(registryKey);
        }
        catch
        {
            return defaultPath;
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultPath;
        }

        var trimmed = raw.Trim().TrimEnd('/');
        // Example: "/v2/acks/" becomes "/v2/acks". "v2/acks" and "///" (which trims to empty) both
        // fall back to the default.
        if (!trimmed.StartsWith("/"))
        {
            return defaultPath;
        }

        return trimmed;
    }
}
