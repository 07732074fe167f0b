namespace Patch.Management.BackupConsole.Pipes;

/// <summary>The names of the product's services the console trusts on its pipes.</summary>
public static class ConsoleBrand
{
    /// <summary>The PM client service (011), which holds the status pipe.</summary>
    public static readonly IReadOnlyList<string> ClientServiceNames = ["AlbetroPatchManagementClient"];
}
