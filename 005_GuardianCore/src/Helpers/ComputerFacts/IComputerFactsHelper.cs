using Guardian.EfCore.Models.ClientInfo;

namespace Guardian.Core.Helpers.ComputerFacts;

/// <summary>
/// Async with a token because collection may be slow; cancel to stop it.
/// </summary>
public interface IComputerFactsHelper
{
    /// <summary>
    /// Gathers the ComputerFacts payload.
    /// </summary>
    Task<Guardian.EfCore.Models.ClientInfo.ComputerFacts> CollectAsync(CancellationToken ct = default);
}
