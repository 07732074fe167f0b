using Guardian.EfCore.Models.Eset;

namespace Guardian.EfCore.Repositories.Interfaces;

public interface IServerLogRepository
{
  // --- Server-side log (ESET events received from clients) -------------

  Task<List<Client>> GetServerLogs();
  Task<Client> GetServerLogsByHostname(string hostName);
  Task<List<Client>> GetCurrentServerLogs();
  // Per-client row finders.
  Task<List<VirusLog>> GetCurrentVirusLogsByClientId(int clientId);
  Task<List<HipsLog>> GetCurrentHipsLogsByClientId(int clientId);
  Task<List<EpfwLog>> GetCurrentEpfwLogsByClientId(int clientId);
  Task<List<UrlLog>> GetCurrentUrlLogsByClientId(int clientId);
  /// <summary>
  /// limitPerTable caps each log table separately, so the combined result can hold up to that many
  /// rows per selected table.
  /// </summary>
  Task<RecentDetectionLogs> GetDetectionLogsSince(DateTime sinceUtc, DetectionLogSelection selection, int limitPerTable);
  Task<Dictionary<string, DetectionLogCounts>> CountDetectionLogsByHostnameSince(DateTime sinceUtc);
  /// <summary>
  /// GetServerLogsNotSend loads the whole unsent set at once, while StreamUnsentLogBatchesAsync
  /// walks it in batches.
  /// </summary>
  Task<List<Client>> GetServerLogsNotSend();
  Task AddorUpdateServerLogs(Client client);
  /// <summary>
  /// Host-session upsert of <paramref name="incoming"/> for the given host.
  /// </summary>
  Task AppendClientLogs(Client incoming, string hostName, string ipAddress);
  /// <summary>
  /// Marks every supplied Client row as sent, so the same logs aren't
  /// delivered again.
  /// </summary>
  Task MarkLogsSent(IEnumerable<Client> clients);
  /// <summary>
  /// Hard-delete sent log rows older than the given cutoffs. Returns the
  /// row count removed.
  /// </summary>
  Task<int> BulkDeleteSentLogsOlderThan(DateTime cutoff, DateTime detectionCutoff);
  /// <summary>
  /// Streams unsent server-log clients in approximately
  /// <paramref name="approxBytesPerBatch"/>-sized batches, so the unsent
  /// backlog can be walked without loading it all at once.
  /// </summary>
  IAsyncEnumerable<List<Client>> StreamUnsentLogBatchesAsync(long approxBytesPerBatch);
  Task Remove<TEntity>(TEntity removeEntity);
  /// <summary>
  /// Synchronous, so removal takes effect only when changes are saved.
  /// </summary>
  void RemoveRange<T>(IEnumerable<T> logs) where T : class;
}
