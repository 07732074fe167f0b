/*
 * Reads and writes the client settings and the list of client actions.
 */
using Guardian.EfCore.Models.Settings;

namespace Guardian.EfCore.Repositories.Interfaces;

public interface IClientSettingsRepository
{
  Task<ClientSettings> GetSettings();
  Task<IList<ClientActions>> GetActions();
  Task AddorUpdateSettings(ClientSettings settings);
  Task AddorUpdateActions(ClientActions actions);
}
