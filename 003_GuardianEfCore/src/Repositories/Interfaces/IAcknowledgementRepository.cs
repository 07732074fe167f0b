using Guardian.EfCore.Models.Eset;

namespace Guardian.EfCore.Repositories.Interfaces;

public interface IAcknowledgementRepository
{
  /// <summary>
  /// Largest <c>CreatedAtUtc</c> in the table, or null when the table is
  /// empty.
  /// </summary>
  Task<DateTime?> GetNewestCreatedAtUtc();

  /// <summary>
  /// Bulk upsert of acknowledgements. Rows already present are refreshed
  /// in place.
  /// </summary>
  Task UpsertAcknowledgements(IReadOnlyCollection<Acknowledgement> acknowledgements);

  /// <summary>
  /// Destructive replace of the stored acknowledgements with
  /// <paramref name="acknowledgements"/>.
  /// </summary>
  Task ReplaceAcknowledgements(IReadOnlyCollection<Acknowledgement> acknowledgements);

  /// <summary>
  /// Returns the number of rows deleted. The cutoff is compared as UTC.
  /// </summary>
  Task<int> DeleteAcknowledgementsOlderThan(DateTime cutoffUtc);

  /// <summary>
  /// Compact summaries of the acknowledgements since <paramref name="sinceUtc"/>.
  /// </summary>
  Task<List<AcknowledgementSummary>> GetAcknowledgementsSince(DateTime sinceUtc);

  /// <summary>
  /// Detail lookup of the acknowledgements matching the supplied detection logs.
  /// </summary>
  Task<DetectionAcknowledgements> GetAcknowledgementsForLogs(RecentDetectionLogs logs);

  /// <summary>
  /// Counts detection logs (virus / device-control / EPFW / URL) with
  /// LogSaveDate >= sinceUtc that have a matching acknowledgement.
  /// </summary>
  Task<DetectionLogCounts> CountAcknowledgedDetectionLogsSince(DateTime sinceUtc);
}
