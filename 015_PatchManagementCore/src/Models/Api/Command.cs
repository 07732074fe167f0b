namespace Patch.Management.Core.Models.Api;

/// <summary>One step of a package's install, update or remove list.</summary>
public class Command
{
    public int order { get; set; }
    /// <summary>What the step does, e.g. "start msiexec".</summary>
    public string? action { get; set; }
    public string? file { get; set; }
    public string? service { get; set; }
    public string? attributes { get; set; }
}
