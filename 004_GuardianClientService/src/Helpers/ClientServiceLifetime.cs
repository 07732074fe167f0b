using Guardian.Core.Helpers;

namespace Guardian.Client.Service.Helpers;

/// <summary>
/// The service lifetime that raises the process-wide shutdown flag.
/// </summary>
public class ClientServiceLifetime : EarlyServiceLifetime
{
    public ClientServiceLifetime(string serviceName) : base(serviceName)
    {
    }

    /// <summary>
    /// The flag is set before the base shutdown, so any work it triggers already sees the system
    /// going down.
    /// </summary>
    protected override void OnShutdown()
    {
        // Before anything else in shutdown, so the rest of the service sees it.
        SystemShutdown.Signal();

        base.OnShutdown();
    }
}
