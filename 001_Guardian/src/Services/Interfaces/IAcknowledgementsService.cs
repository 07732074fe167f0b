/*
 * Reads acknowledgements over a day window as a read-only list, with a refresh flag defaulting to
 * false.
 */
using Guardian.Clients.GuardianServerService.Models.Gui;

namespace Guardian.Services.Interfaces
{
    public interface IAcknowledgementsService
    {
        Task<IReadOnlyList<GuiAcknowledgement>> GetAcknowledgementsAsync(int days, bool refresh = false, CancellationToken cancellationToken = default);
    }
}
