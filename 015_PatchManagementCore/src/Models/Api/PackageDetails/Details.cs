namespace Patch.Management.Core.Models.Api.PackageDetails;

/// <summary>Where a package installs and how a client tells that it is installed.</summary>
public class Details
{
    public string? InstallFolder { get; set; }
    /// <summary>Registry value that holds the install folder.</summary>
    public string? InstallFolderRegKey { get; set; }
    public bool AllowDowngrade { get; set; }
    public List<string> EligibleVersions { get; set; } = new();
    public List<CompletionCheck>? CompletionChecks { get; set; }
    /// <summary>Each program a step starts must carry a signature the agent package policy accepts.</summary>
    public bool RequireSignature { get; set; }
    /// <summary>A failed step ends the list; otherwise the later steps still run.</summary>
    public bool StopOnFailure { get; set; }
    /// <summary>How long a step's process may run when the step gives no timeout, e.g. "30m".</summary>
    public string? StepTimeout { get; set; }
}

/// <summary>One check that a run reached its goal: a registry value, or a file's version.</summary>
public class CompletionCheck
{
    /// <summary>"file_version" for a file check; a registry check otherwise.</summary>
    public string? checkType { get; set; }
    public string? key { get; set; }
    public string? file { get; set; }
    /// <summary>Registry value that holds the folder of <see cref="file"/>.</summary>
    public string? filePathKey { get; set; }
    public string? expectedValue { get; set; }
}
