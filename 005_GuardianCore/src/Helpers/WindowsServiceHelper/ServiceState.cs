namespace Guardian.Core.Helpers.WindowsServiceHelper;

/// <summary>
/// A service's state as the maintenance commands see it; None means no service of that name is
/// registered.
/// </summary>
public enum ServiceState
{
    None,
    Stop,
    Starting,
    Stopping,
    Run,
    Pause,
}
