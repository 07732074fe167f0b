/*
 * Reads, checks and saves the settings for updates by mail, and checks the daily credentials. The
 * three Validate calls and SendTestEmail each return a ConnectionTestResult, while saving returns
 * the raw HttpResponseMessage; no call here takes a cancellation token.
 */
using Guardian.Clients.GuardianServerService.Models.EmailUpdates;
using Guardian.Models.Updates;
using System.Net.Http;

namespace Guardian.Services.Interfaces
{
    public interface IEmailUpdateService
    {
        Task<EmailUpdatesSettings> GetEmailUpdateSettings();

        Task<bool> IsUpdateMethodConfigured();

        Task<HttpResponseMessage> SaveEmailUpdateSettings(EmailUpdatesSettings emailUpdatesSettings);

        Task<ConnectionTestResult> ValidatePop3Mail(EmailUpdatesSettings emailUpdatesSettings);

        Task<ConnectionTestResult> ValidateImapMail(EmailUpdatesSettings emailUpdatesSettings);

        Task<ConnectionTestResult> ValidateDailyCredentials(IdentificationSettings identificationSettings);

        Task<ConnectionTestResult> SendTestEmail(EmailUpdatesSettings emailUpdatesSettings, string to);
    }
}
