/*
 * Actions on managed computers: three per-computer ones that report a GuiActionResult, and a scan
 * of every computer that reports a FullScanRequest of Started, Rejected or NotListed.
 */
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Models.Computers;

namespace Guardian.Services.Interfaces
{
    public interface IComputerActionsService
    {
        Task<GuiActionResult> UpdateAsync(string computerId, CancellationToken cancellationToken = default);

        Task<GuiActionResult> ScanAsync(string computerId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Also takes the host name, the key the server client's TriggerLogCollectionAsync uses.
        /// </summary>
        Task<GuiActionResult> CollectLogsAsync(string computerId, string hostname, CancellationToken cancellationToken = default);

        Task<FullScanRequest> StartFullScanAsync(CancellationToken cancellationToken = default);
    }
}
