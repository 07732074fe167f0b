using Microsoft.Extensions.Configuration;

namespace Patch.Management.Core;

/// <summary>
/// Addresses of the Patch Management cloud. The base address is a setting (<see cref="ApiBaseKey"/>)
/// that the host hands in through <see cref="Configure"/>; no address is built in.
/// </summary>
public static class PmEndpoints
{
    /// <summary>The setting that holds the cloud API base address, e.g. "https://host/api" (no trailing slash).</summary>
    public const string ApiBaseKey = "PmEndpoints:ApiBase";

    private static string _apiBase = string.Empty;

    /// <summary>The cloud API base address; empty until a host configures it.</summary>
    public static string ApiBase => _apiBase;

    /// <summary>Reads <see cref="ApiBaseKey"/>; a missing setting leaves the address empty.</summary>
    public static void Configure(IConfiguration configuration) =>
        _apiBase = (configuration[ApiBaseKey] ?? string.Empty).TrimEnd('/');
}
