namespace Patch.Management.Core.Reboot;

/// <summary>Restarts the host.</summary>
public interface IRebootExecutor
{
    /// <summary>
    /// Asks Windows to restart: <paramref name="force"/> closes applications without asking; the
    /// message is shown to a signed-in user.
    /// </summary>
    RebootCall Restart(bool force, string message);
}

/// <summary>How the restart call went: the method used and, when it failed, its error code.</summary>
public sealed class RebootCall
{
    public bool Ok { get; init; }
    public string? Method { get; init; }
    public int Error { get; init; }
}
