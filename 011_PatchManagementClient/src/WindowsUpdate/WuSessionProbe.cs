using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>Whether a user sits at the host, as the host's session check says (on Windows <c>ServiceCommandHelper.HasActiveUserSession</c>).</summary>
public sealed class WuSessionProbe(Func<bool> hasActiveUserSession) : IWuSessionProbe
{
    public bool InteractiveSessionActive() => hasActiveUserSession();
}
