/*
 * Loads and saves the single WuPolicy object as a whole, with no key argument.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Patch.Management.EFCore.WindowsUpdate
{
    public interface IWuPolicyRepository
    {
        Task<WuPolicy> LoadAsync(CancellationToken ct = default);
        Task SaveAsync(WuPolicy policy, CancellationToken ct = default);
    }
}
