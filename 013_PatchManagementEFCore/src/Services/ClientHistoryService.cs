/*
 * Passes client-history reads straight through to the repository, and wraps each write so that any
 * exception is logged by message only and never reaches the caller. Methods that return bool
 * report a failure as false, and the void-returning ones give no signal at all. Save turns an
 * incoming ClientResult into a new, not-yet-synced ClientHistory row and normalizes its timestamp
 * to UTC with ToUtc before storing it.
 */
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Models.Api;
using Patch.Management.EFCore.Models;
using Patch.Management.EFCore.Repositories.Interface;
using Patch.Management.EFCore.Services.Interface;

namespace Patch.Management.EFCore.Services;

public class ClientHistoryService : IClientHistoryService
{
    private readonly IClientHistoryRepository _clientHistoryRepository;
    private readonly ILogger<ClientHistoryService> _logger;

    public ClientHistoryService(IClientHistoryRepository clientHistoryRepository, ILogger<ClientHistoryService> logger)
    {
        _clientHistoryRepository = clientHistoryRepository;
        _logger = logger;
    }

    /// <summary>
    /// The three reads have no try/catch, so repository exceptions reach the caller, unlike every
    /// write method below.
    /// </summary>
    public async Task<ClientHistory> Find(int id) => await _clientHistoryRepository.Find(id);
    public async Task<List<ClientHistory>> GetAll() => await _clientHistoryRepository.GetAll();
    public async Task<List<ClientHistory>> GetAllUnsynced() => await _clientHistoryRepository.GetAllUnsynced();

    public async Task<bool> Save(ClientResult client)
    {
        try
        {
            // New rows always start with is_synced false, so a saved result stays in the unsynced
            // set until UpdateSyncStatus marks it.
            var clientHistory = new ClientHistory
            {
                hostname = client.Hostname,
                packageid = client.Id,
                // SOT epoch (AD-26), normalized to UTC.
                timestamp = ToUtc(client.TimeStamp),
                is_synced = false,
                result = client.Result,
                reason = client.Reason,
                packagename = client.PackageName,
                result_id = client.ResultId
            };
            // The returned bool comes from the repository; only a thrown exception is turned into
            // false here.
            return await _clientHistoryRepository.Save(clientHistory);
        }
        catch (Exception ex)
        {
            _logger.LogError("ClientHistoryService Save failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Utc values pass unchanged; Local or Unspecified values are treated by ToUniversalTime as
    /// machine-local time, so 10:00 Unspecified on a UTC+2 host becomes 08:00 UTC.
    /// </summary>
    private static DateTime ToUtc(DateTime timestamp)
        => timestamp.Kind == DateTimeKind.Utc ? timestamp : timestamp.ToUniversalTime();

    public async Task<bool> Upsert(ClientHistory clientHistory)
    {
        try
        {
            await _clientHistoryRepository.Upsert(clientHistory);
            // True means only that the repository call did not throw; no row count is checked.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("ClientHistoryService Upsert failed: " + ex.Message);
            return false;
        }
    }

    public async Task<bool> Update(ClientHistory clientHistory)
    {
        try
        {
            await _clientHistoryRepository.Update(clientHistory);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("ClientHistoryService Update failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, so a caller cannot tell whether the ids were actually
    /// marked.
    /// </summary>
    public async Task UpdateSyncStatus(List<int> ids)
    {
        try
        {
            await _clientHistoryRepository.UpdateSyncStatus(ids);
        }
        catch (Exception ex)
        {
            _logger.LogError("ClientHistoryService UpdateSyncStatus failed: " + ex.Message);
        }
    }

    public async Task MarkUploadGivenUp(List<int> ids, string reason)
    {
        try { await _clientHistoryRepository.MarkUploadGivenUp(ids, reason); }
        catch (Exception ex) { _logger.LogError("ClientHistoryService MarkUploadGivenUp failed: " + ex.Message); }
    }

    public async Task DeleteOldData()
    {
        try
        {
            await _clientHistoryRepository.DeleteOldData();
        }
        catch (Exception ex)
        {
            _logger.LogError("ClientHistoryService DeleteOldData failed: " + ex.Message);
        }
    }
}
