using Guardian.EfCore.Models.ClientInfo;

namespace Guardian.EfCore.Repositories.Interfaces;

public interface IClientInfoRepository
{
  // --- ClientInfo CRUD -------------------------------------------------

  Task<List<ClientInfo>> GetClientInfos();
  /// <summary>
  /// GetClientInfosByType and GetClientInfosExcludingType together split the rows by a single Type
  /// value.
  /// </summary>
  Task<List<ClientInfo>> GetClientInfosByType(Guardian.EfCore.Models.ClientInfo.Type type);
  Task<List<ClientInfo>> GetClientInfosExcludingType(Guardian.EfCore.Models.ClientInfo.Type type);
  Task AddorUpdateClientInfo(ClientInfo clientInfo);
  /// <summary>
  /// Look up an existing client by hostname, with MAC and optional LAN IP
  /// as further lookup criteria.
  /// </summary>
  Task<ClientInfo> GetClientInfoByHostName(string hostName, IList<string> mac, string? ip = null);
  /// <summary>
  /// CheckNodeRetention and CheckDeviceRetention apply retention separately to client rows and
  /// device rows.
  /// </summary>
  Task CheckNodeRetention();
  Task UpdateLastSeenDate(ClientInfo clientInfo);
  Task RemoveClient(ClientInfo clientInfo);
  /// <summary>
  /// Matching uses both the hostname and the MAC list.
  /// </summary>
  Task RemoveClientInfoByHostName(string hostName, IList<string> mac);
  Task RemoveDuplicateAndEmptyHostnames();
  Task<bool> AnyOfOsType(string osType);
  Task<int> CountUnknownDevices();
  Task<string> GetEsetProductByHostname(string hostName);

  // --- DeviceInfo CRUD -------------------------------------------------

  Task<List<DeviceInfo>> GetDeviceInfos();
  /// <summary>
  /// Device rows are looked up by hostname, not by client ID.
  /// </summary>
  Task<List<DeviceInfo>> GetDeviceInfosByHostname(string hostname);
  Task AddOrUpdateDeviceInfo(DeviceInfo deviceInfo);
  /// <summary>
  /// Batch counterpart of AddOrUpdateDeviceInfo for a whole list in one call.
  /// </summary>
  Task AddOrUpdateDeviceInfoBatch(List<DeviceInfo> deviceInfos);
  Task CheckDeviceRetention();

  // --- Computer facts: detailed per-host snapshot of a client.

  /// <summary>
  /// Fetch a single client by primary key; returns null when no client
  /// exists with that ID.
  /// </summary>
  Task<ClientInfo?> GetClientInfoById(string id);

  /// <summary>
  /// Returns the facts of a ClientInfo as a strongly-typed ComputerFacts,
  /// or null if no facts have been collected for that row.
  /// </summary>
  Task<ComputerFacts?> GetFacts(string clientInfoId);

  /// <summary>
  /// Returns the stored facts' CollectedAt timestamp without hydrating the
  /// ComputerFacts payload. Returns null when the ClientInfo doesn't exist
  /// or has no facts yet.
  /// </summary>
  Task<DateTime?> GetFactsCollectedAt(string clientInfoId);

  /// <summary>
  /// Stores the ComputerFacts on the matching ClientInfo. Returns false
  /// when no ClientInfo row matches <paramref name="clientInfoId"/>.
  /// </summary>
  Task<bool> SaveFacts(string clientInfoId, ComputerFacts facts);

  /// <summary>
  /// Lightweight projection of the ClientInfos that have facts, without
  /// serialising every full facts payload.
  /// </summary>
  Task<List<ClientFactsSummary>> GetFactsSummaries();
}
