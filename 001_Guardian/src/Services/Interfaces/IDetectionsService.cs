/*
 * Detections filtered by day window, kind string and limit; unlike the server client, none of
 * these three has a default.
 */
using Guardian.Clients.GuardianServerService.Models.Gui;

namespace Guardian.Services.Interfaces
{
    public interface IDetectionsService
    {
        Task<IReadOnlyList<GuiDetection>> GetDetectionsAsync(int days, string kind, int limit, bool refresh = false, CancellationToken cancellationToken = default);
    }
}
