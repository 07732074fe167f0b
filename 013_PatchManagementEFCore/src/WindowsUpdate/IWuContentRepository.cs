using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Patch.Management.EFCore.WindowsUpdate
{
    // Schema v7: the WU content descriptor catalog —
    // the one place the server records what a WU content hash means.
    public interface IWuContentRepository
    {
        Task<IReadOnlyList<WuContent>> GetAllAsync(CancellationToken ct = default);
        /// <summary>
        /// The sha256 string is the key for get, save and delete.
        /// </summary>
        Task<WuContent> GetAsync(string sha256, CancellationToken ct = default);
        Task SaveAsync(WuContent content, CancellationToken ct = default);
        Task DeleteAsync(string sha256, CancellationToken ct = default);
    }
}
