/*
 * Async data-access contract for ClientData rows, with hostname as the lookup key for reads and
 * removals; implementations also own retention checks and hostname cleanup.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Patch.Management.Core.Models.Clientdata;

namespace Patch.Management.EFCore.Repositories.Interface
{
    public interface IClientdataRepository
    {
        /// <summary>
        /// What comes back for an unknown hostname is left to the implementation.
        /// </summary>
        Task<ClientData> GetClientDataByHostName(string hostName);

        Task UpdateLastSeenDate(ClientData clientData);

        Task AddorUpdateClientData(ClientData clientData);

        Task<List<ClientData>> GetClientDatas();

        Task RemoveClientDataByHostName(string hostName);

        Task CheckNodeRetention();

        Task RemoveClient(ClientData clientData);

        /// <summary>
        /// Data repair for duplicate or empty hostname rows.
        /// </summary>
        Task RemoveDuplicateAndEmptyHostnames();
    }
}
