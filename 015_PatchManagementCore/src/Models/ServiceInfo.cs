namespace Patch.Management.Core.Models;

/// <summary>A Windows service a package step installs or removes.</summary>
public class ServiceInfo
{
    /// <summary>The service name.</summary>
    public string? Name { get; set; }
    /// <summary>The service's program, relative to the package's install folder.</summary>
    public string? FileExeName { get; set; }
}
