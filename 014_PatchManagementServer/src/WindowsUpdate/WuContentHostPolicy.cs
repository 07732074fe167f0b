namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// Which addresses a policy's content files may come from: HTTPS on a publish host of the list (the
/// host itself or a name below it). A mirror may be any HTTPS host, but its address must end in the
/// file's own name.
/// </summary>
public sealed class WuContentHostPolicy
{
    private readonly string[] _hosts;

    public WuContentHostPolicy(IEnumerable<string> hosts) =>
        _hosts = [.. hosts.Select(h => h.Trim().TrimStart('.').ToLowerInvariant()).Where(h => h.Length > 0)];

    /// <summary>The publish hosts of Windows Update content.</summary>
    public static WuContentHostPolicy Default { get; } = new(
        ["download.windowsupdate.com", "delivery.mp.microsoft.com", "download.microsoft.com", "catalog.update.microsoft.com"]);

    public bool IsAllowed(string? url, out Uri? uri, out string? problem)
    {
        if (!IsHttps(url, out uri, out problem)) return false;
        var host = uri!.IdnHost.ToLowerInvariant();
        if (_hosts.Any(h => host == h || host.EndsWith("." + h, StringComparison.Ordinal))) return true;
        problem = "host_not_allowed";
        return false;
    }

    public bool IsMirrorAllowed(string? url, string fileName, out Uri? uri, out string? problem)
    {
        if (!IsHttps(url, out uri, out problem)) return false;
        if (string.Equals(Uri.UnescapeDataString(uri!.Segments[^1]), fileName, StringComparison.OrdinalIgnoreCase)) return true;
        problem = "file_name_mismatch";
        return false;
    }

    private static bool IsHttps(string? url, out Uri? uri, out string? problem)
    {
        problem = null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) problem = "not_an_address";
        else if (uri.Scheme != Uri.UriSchemeHttps) problem = "not_https";
        else if (uri.HostNameType is not UriHostNameType.Dns) problem = "not_a_host_name";
        else if (!string.IsNullOrEmpty(uri.UserInfo)) problem = "user_info";
        return problem is null;
    }
}
