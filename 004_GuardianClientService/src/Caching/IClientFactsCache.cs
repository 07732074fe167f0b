using Guardian.EfCore.Models.ClientInfo;

namespace Guardian.Client.Service.Caching;

/// <summary>Holds the latest machine facts scan until it has been delivered.</summary>
public interface IClientFactsCache
{
    /// <summary>The held scan, or null once MarkDelivered has been called for it.</summary>
    ComputerFacts? PendingDelivery { get; }

    /// <summary>
    /// Replaces any held scan and marks it as waiting for delivery.
    /// </summary>
    void Store(ComputerFacts facts);
    /// <summary>
    /// Has no effect unless the argument is the scan currently held.
    /// </summary>
    void MarkDelivered(ComputerFacts facts);

    /// <summary>
    /// A product check resolved an installed engine version. Reports whether the engine changed
    /// since the last observation.
    /// </summary>
    bool NoteEngineVersion(string engineVersion);

    /// <summary>
    /// Invoked when <see cref="NoteEngineVersion"/> finds a different engine version from the one
    /// it found last.
    /// </summary>
    System.Action? EngineChanged { get; set; }
}
