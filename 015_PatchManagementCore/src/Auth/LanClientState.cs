namespace Patch.Management.Core.Auth;

/// <summary>LAN state the client shares across its instances for the life of the process.</summary>
public sealed class LanClientState
{
    /// <summary>Limits the events about refused discovery proofs, whichever instance saw them.</summary>
    public AuthEventThrottle RejectEvents { get; } = new();
}
