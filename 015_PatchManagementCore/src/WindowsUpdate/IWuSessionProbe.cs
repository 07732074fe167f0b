namespace Patch.Management.Core.WindowsUpdate;

/// <summary>Whether a user sits at the host.</summary>
public interface IWuSessionProbe
{
    /// <summary>True while an interactive user session is active.</summary>
    bool InteractiveSessionActive();
}
