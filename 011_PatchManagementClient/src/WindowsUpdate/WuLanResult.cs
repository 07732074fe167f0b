using System;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>The LAN inventory result.</summary>
public sealed class WuLanResult
{
    /// <summary>
    /// Result of the LAN inventory request.
    /// </summary>
    public WuLanOutcome Outcome { get; init; }

    public WuLanInventoryResponse? Response { get; set; }

    /// <summary>The server's own wu_configured answer.</summary>
    public bool ServerAdvertisesWu { get; set; }

    /// <summary>A Retry-After hold-off on the inventory request.</summary>
    public TimeSpan? RetryAfter { get; init; }
}
