using Guardian.EfCore.Models.Settings;

namespace Guardian.EfCore.Repositories.Interfaces;

public interface IServerSettingsRepository
{
  // --- ServerSettings --------------------------------------------------

  Task<ServerSettings> GetSettings();
  Task<IList<ServerActions>> GetActions();

  // --- SettingsClient (per-host registry) ------------------------------

  Task<IList<SettingsClient>> GetSettingsClient();
  Task<SettingsClient> GetSettingsClientByHostname(string hostName);
  /// <summary>
  /// Creates a SettingsClient row keyed by hostname alone.
  /// </summary>
  Task CreateNewClient(string hostName);
  Task AddorUpdateClient(SettingsClient client);
  Task AddorUpdateServerSettings(ServerSettings settings);
  Task AddorUpdateServerActions(ServerActions actions);
  /// <summary>
  /// Hostname lookups such as GetSettingsClientByHostname expect a single row per name, which this
  /// removal provides.
  /// </summary>
  Task RemoveDuplicateAndEmptyHostnames();

  /// <summary>
  /// Stamps the last sync date on the SettingsClient row for
  /// <paramref name="clientId"/>.
  /// </summary>
  Task BumpLastSyncDate(long clientId);

  /// <summary>
  /// Queues a per-client action for <paramref name="clientId"/>.
  /// </summary>
  Task QueueClientAction(long clientId, ClientActions.ClientActionsEnum action);

  /// <summary>
  /// Marks the given ClientActions as triggered.
  /// </summary>
  Task MarkClientActionsTriggered(IReadOnlyCollection<long> actionIds);
}
