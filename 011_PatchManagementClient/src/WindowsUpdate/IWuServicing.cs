using Patch.Management.Core.Helpers;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>Windows servicing: the system's servicing tools (DISM) that add and remove update packages.</summary>
public interface IWuServicing
{
    /// <summary>Runs a tool of the system folder (e.g. <c>dism</c>) with its arguments, ended after <paramref name="timeout"/>.</summary>
    Task<ProcessOutcome> RunAsync(string tool, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct);

    /// <summary>True while Windows servicing works on another operation.</summary>
    bool Busy();
}
