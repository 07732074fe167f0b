using Guardian.EfCore.Context;
using Guardian.EfCore.Models.ClientInfo;
using Microsoft.EntityFrameworkCore;

namespace Guardian.EfCore.Repositories
{
    public partial class ClientInfoRepository
    {
        /// <summary>
        /// The client whose stored MAC addresses share at least one address with <paramref name="mac"/>;
        /// the most recently seen one wins when several do.
        /// </summary>
        private static Task<ClientInfo> FindByMacAsync(ClientInfoContext context, IList<string> mac)
        {
            string[] wanted = mac.Where(m => !string.IsNullOrWhiteSpace(m)).ToArray();
            return context.ClientInfos.AsNoTracking()
                .Where(x => x.MacAddresses.Any(m => wanted.Contains(m)))
                .OrderByDescending(x => x.LastSeenDate)
                .FirstOrDefaultAsync();
        }
    }
}
