namespace Patch.Management.Core.WindowsUpdate;

/// <summary>The host's own restart limits, which no policy or operator request can lift.</summary>
public interface IWuLocalFloorSource
{
    /// <summary>Read again on every call, so a changed local setting counts at once.</summary>
    WuLocalFloor Read();
}

/// <summary>The local restart floor.</summary>
public sealed class WuLocalFloor
{
    /// <summary>The host must never be restarted by the agent.</summary>
    public bool NeverReboot { get; init; }

    /// <summary>Restarts allowed in any rolling 24 hours; 0 allows none.</summary>
    public int MaxRebootsPer24h { get; init; }
}
