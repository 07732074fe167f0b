/*
 * Service-layer contract that mirrors IClientHistoryRepository's methods, except that Save takes
 * an API ClientResult instead of a ClientHistory, so callers pass the API model rather than the
 * stored entity.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Patch.Management.Core.Models.Api;
using Patch.Management.EFCore.Models;

namespace Patch.Management.EFCore.Services.Interface
{
    public interface IClientHistoryService
    {
        Task<ClientHistory> Find(int id);

        Task<List<ClientHistory>> GetAll();

        Task<List<ClientHistory>> GetAllUnsynced();

        Task<bool> Save(ClientResult client);

        Task<bool> Upsert(ClientHistory clientHistory);

        Task UpdateSyncStatus(List<int> ids);

        Task MarkUploadGivenUp(List<int> ids, string reason);

        Task<bool> Update(ClientHistory clientHistory);

        Task DeleteOldData();
    }
}
