/*
 * Reads computers and facts for one string computer id; each call has a refresh flag defaulting to
 * false.
 */
using Guardian.Clients.GuardianServerService.Models.Gui;

namespace Guardian.Services.Interfaces
{
    public interface IComputersService
    {
        Task<IReadOnlyList<GuiComputer>> GetComputersAsync(bool refresh = false, CancellationToken cancellationToken = default);

        Task<GuiComputerFacts> GetFactsAsync(string computerId, bool refresh = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns a single GuiComputer, the same type the list holds.
        /// </summary>
        Task<GuiComputer> FindThisComputerAsync(bool refresh = false, CancellationToken cancellationToken = default);
    }
}
