/*
 * Repository for client-side logs. Its generic methods work on any entity class T, and it adds
 * typed access to LogData rows.
 */
using Guardian.EfCore.Models.Eset;

namespace Guardian.EfCore.Repositories.Interfaces;

public interface IClientLogRepository
{
  // --- Generic / cross-cutting log CRUD --------------------------------

  Task<List<T>> GetLogsAsync<T>() where T : class;
  Task AddRangeLogsAsync<T>(IEnumerable<T> logs) where T : class;
  Task UpdateRangeLogsAsync<T>(IEnumerable<T> logs) where T : class;
  /// <summary>
  /// Unlike the other generic methods, this one is synchronous and returns no Task.
  /// </summary>
  void RemoveRangeLogs<T>(IEnumerable<T> logs) where T : class;

  // --- Global log data -------------------------------------------------

  Task<List<LogData>> GetLogDatas();
  Task AddLogData(LogData logData);
}
