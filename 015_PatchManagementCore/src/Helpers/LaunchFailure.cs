using System.ComponentModel;

namespace Patch.Management.Core.Helpers;

/// <summary>Why a program could not be started in the user's session: the step that failed and its Win32 error.</summary>
public sealed class LaunchFailure
{
    public LaunchFailure(string step, int error)
    {
        Step = step;
        Error = error;
    }

    /// <summary>The failing step: "session", "token", "duplicate", "environment" or "create".</summary>
    public string Step { get; }

    public int Error { get; }

    public override string ToString() => $"{Step} failed: {new Win32Exception(Error).Message} (error {Error})";
}
