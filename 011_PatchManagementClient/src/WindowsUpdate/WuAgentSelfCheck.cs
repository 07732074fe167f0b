using Patch.Management.Core.Helpers.Security.Authenticode;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// The signatures of the agent's own files, as the inventory reports them (<see cref="WuAgentIntegrityResult.Code"/>).
/// Null while the agent does not run as the shipped program (a development run under another host), so
/// laboratory paths stay off the wire. Checked once.
/// </summary>
public sealed class WuAgentSelfCheck(IAuthenticodeVerifier verifier)
{
    internal const string ProgramName = "Patch.Management.Client";

    /// <summary>The agent's own files, beside the program.</summary>
    internal static readonly IReadOnlyList<string> Files = ["Patch.Management.Core.dll", ProgramName + ".exe", ProgramName + ".dll"];

    private readonly Lazy<string?> _integrity = new(() =>
        Path.GetFileNameWithoutExtension(Environment.ProcessPath) != ProgramName ? null
            : WuAgentIntegrity.Check(verifier, AppContext.BaseDirectory, Files, [Environment.ProcessPath], SignerPolicies.AgentPackages,
                WuAgentIntegrity.RequireSigned(typeof(WuAgentSelfCheck).Assembly, typeof(WuAgentIntegrity).Assembly)).Code);

    public string? Integrity => _integrity.Value;
}
