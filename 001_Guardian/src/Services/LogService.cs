/*
 * Reads client and server application logs from two server endpoints. Each call returns whatever
 * the typed Get gives back, including null.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Logs;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public class LogService : ILogService
{
    private readonly IServerServiceClient _client;

    public LogService(IServerServiceClient client)
    {
        _client = client;
    }

    public async Task<List<ClientLog>?> GetAllClientLogs()
    {
        return await _client.Get<List<ClientLog>>("ApplicationLog/GetAllClientLogs");
    }

    public async Task<List<LogInformation>?> GetAllServerLogs()
    {
        return await _client.Get<List<LogInformation>>("ApplicationLog/GetAllServerLogs");
    }
}
