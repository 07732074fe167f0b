namespace Guardian.Helpers;

/// <summary>
/// What the service panel tells the person when the address does not answer, by the state the
/// Service Control Manager names. A failed scan is not the same thing as a missing service.
/// </summary>
public static class ServerServiceAdvice
{
    /// <summary>
    /// The last resort, shown under the Start button while the service is off and no start has
    /// failed. Not part of every state's sentence, so "is it this or is it that?" is not the first
    /// thing the person reads.
    /// </summary>
    public const string RestartHint = "If it does not start, restart the PC.";

    /// <summary>
    /// Running has no case of its own and falls to the generic "cannot reach" sentence.
    /// </summary>
    public static string Message(ServerServiceState state, bool startFailed)
    {
        // A failed start overrides the state's sentence, except once the service has reached
        // Running or Starting. Then the state speaks again.
        if (startFailed && state != ServerServiceState.Running && state != ServerServiceState.Starting)
            return "The server service did not start. Restart the PC; if it still does not start, contact support.";

        // States not listed here, Running among them, get the generic sentence.
        return state switch
        {
            ServerServiceState.Stopped => "The server service on this computer is stopped. Start it to continue.",
            ServerServiceState.Starting => "The server service is starting. After an install this can take a minute.",
            ServerServiceState.Stopping => "The server service is stopping.",
            ServerServiceState.NotInstalled => "The server service is not installed on this computer.",
            _ => "The console cannot reach the server service on this computer."
        };
    }

    /// <summary>
    /// Start is offered only where it can act: the service is off and no start is in flight.
    /// </summary>
    public static bool CanStart(ServerServiceState state, bool starting)
        => state == ServerServiceState.Stopped && !starting;

    /// <summary>
    /// The hint sits under the Start button, so it belongs only where Start is on offer;
    /// every other state stays silent.
    /// </summary>
    public static bool ShowRestartHint(ServerServiceState state, bool startFailed) => CanStart(state, starting: false) && !startFailed;
}
