/*
 * Fetches all client logs and all server logs; neither takes a token.
 */
using Guardian.Clients.GuardianServerService.Models.Logs;

namespace Guardian.Services.Interfaces
{
    public interface ILogService
    {
        Task<List<ClientLog>> GetAllClientLogs();

        Task<List<LogInformation>> GetAllServerLogs();
    }
}
