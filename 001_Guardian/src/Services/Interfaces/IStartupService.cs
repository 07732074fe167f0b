/*
 * Start-up calls: checking and reading credentials, signing in, and reading header, balloon and
 * version data. Login returns a string, not a bool, and no call here takes a cancellation token.
 */
using Guardian.Clients.GuardianServerService.Models.Dashboard;
using Guardian.Clients.GuardianServerService.Models.Tools;

namespace Guardian.Services.Interfaces
{
    public interface IStartupService
    {
        Task<bool> CheckCredentials();

        Task<string> Login(string username, string password, bool enableIgnoreProxy);

        Task<HeaderData> GetHeaderData();

        Task<CredentialOptions> GetCredentials();

        Task<MessageBalloonData> GetMessageBalloonData();

        Task<string> GetVersion();

        Task<bool> DoesHaveMultipleServerInstalledDetails();
    }
}
