using Guardian.Components;
using Guardian.Stores.Interfaces;

namespace Guardian.Helpers;

/// <summary>
/// The word for a server that will not talk to the console, kept once instead of being retyped
/// at every surface.
/// </summary>
public static class ServerState
{
    public const string NotReachable = "Server not reachable";

    /// <summary>
    /// The reachable address, but a server too old for the contract.
    /// </summary>
    public const string UpdateNeeded = "Server update needed";

    /// <summary>
    /// The Server pane's lead, the one sentence.
    /// </summary>
    public const string UpdateNeededSentence = "The server service answers, but it is too old for this console. Update the server.";

    /// <summary>
    /// A reachable server has no chip (null). "Update needed" is shown only while the server is not
    /// reachable.
    /// </summary>
    public static string? Chip(ISnapshotStore snapshots)
    {
        if (snapshots.IsReachable)
            return null;

        return snapshots.ServerNeedsUpdate ? UpdateNeeded : NotReachable;
    }

    /// <summary>
    /// This matches Chip: Warn for a server that needs an update, Err for one that cannot be
    /// reached, Ok otherwise.
    /// </summary>
    public static UiStatus Status(ISnapshotStore snapshots)
    {
        if (snapshots.IsReachable)
            return UiStatus.Ok;

        return snapshots.ServerNeedsUpdate ? UiStatus.Warn : UiStatus.Err;
    }
}
