using Patch.Management.Server.Database;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>Signalled once the WU schema is migrated; the WU routes and jobs wait for it.</summary>
public sealed class WuDbReadyState : DbReadyState
{
    private volatile bool _failed;

    /// <summary>A WU migration attempt failed and none has succeeded since (the bootstrap tries again).</summary>
    public bool Failed => _failed && !IsReady;

    public void MarkFailed() => _failed = true;
}
