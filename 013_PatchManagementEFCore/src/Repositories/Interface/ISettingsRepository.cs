/*
 * Reads and writes the Settings entity as one object through an add-or-update call.
 */
using System.Threading.Tasks;
using Patch.Management.EFCore.Models;

namespace Patch.Management.EFCore.Repositories.Interface
{
    public interface ISettingsRepository
    {
        Task<Settings> GetSettings();

        Task AddorUpdateSettings(Settings settings);
    }
}
