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
    /// <summary>Exit codes that count as success; when a step lists none, 0 is its success.</summary>
    public List<int>? successExitCodes { get; set; }
    /// <summary>Exit codes that mean the step succeeded and a restart is needed.</summary>
    public List<int>? rebootExitCodes { get; set; }
    /// <summary>How long the step's process may run, e.g. "30m", "90s", "500ms".</summary>
    public string? timeout { get; set; }
}
