using System.Collections.Generic;
using System.Threading.Tasks;
using Patch.Management.EFCore.Models;

namespace Patch.Management.EFCore.Repositories.Interface
{
    /// <summary>
    /// Storage for per-client history rows. Sync state is tracked per row, and give-ups are tracked
    /// per server.
    /// </summary>
    public interface IClientHistoryRepository
    {
        Task<ClientHistory> Find(int id);

        Task<List<ClientHistory>> GetAll();

        /// <summary>
        /// Rows not yet marked synced. Rows given up on one server can still appear here for
        /// another.
        /// </summary>
        Task<List<ClientHistory>> GetAllUnsynced();

        Task<bool> Save(ClientHistory clientHistory);

        Task<bool> Update(ClientHistory clientHistory);

        /// <summary>
        /// Returns false when nothing was stored. The exact conditions depend on the
        /// implementation.
        /// </summary>
        Task<bool> Upsert(ClientHistory clientHistory);

        /// <summary>
        /// Mark the given rows as synced — a 2xx from an accepting (or
        /// send_status_back=false) server, or the full-send safety net. Ignores
        /// ids already stamped.
        /// </summary>
        Task UpdateSyncStatus(List<int> ids);

        /// <summary>
        /// Mark rows committed_to_server=-1 for this server: rejected 4xx from
        /// an accepting server. The row stays deliverable on another server;
        /// de-listing the server is what retires it.
        /// Ignores rows already synced or already given up on THIS server.
        /// </summary>
        Task MarkUploadGivenUp(List<int> ids, string reason);

        /// <summary>
        /// Retire delivered rows and per-server
        /// exhausted rows past SyncedDataGracePeriod (dedicated short-window
        /// knob, decoupled from UpdateHistoryPeriodInDays); never-de-listed
        /// servers keep their undeliverable rows forever (satellite store,
        /// backup-T14b).
        /// </summary>
        Task DeleteOldData();
    }
}
