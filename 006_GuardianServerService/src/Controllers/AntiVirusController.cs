using System.Net;
using Guardian.Core.Clients.GaldaTroApiClient.Interfaces;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Models.EsetUpdate;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using Microsoft.AspNetCore.Mvc;
using MimeKit;

namespace Guardian.Server.Service.Controllers;

/// <summary>
/// The update method set up in the console (admin pipe only): the stored e-mail update settings,
/// and the tests of each part (the mailbox by POP3 or IMAP, the daily download login, a test mail).
/// </summary>
[ApiController]
[AdminPipeOnly]
[Route("[controller]/[action]")]
public class AntiVirusController(
    IWritableOptions<CredentialOptions> credentials,
    IGaldaTroApiClient portal,
    IServerSettingsRepository settings) : ControllerBase
{
    private static readonly AntiVirusHelper Mail = new();

    /// <summary>The stored settings; JSON null while none are set up.</summary>
    [HttpGet]
    public IActionResult GetEmailUpdateSettings() => credentials.Value?.AntiVirusUpdateEmailSettings is { } stored
        ? Ok(stored)
        : Content("null", "application/json");

    [HttpPost]
    public IActionResult SaveEmailUpdateSetup([FromBody] AntiVirusOptions setup)
    {
        credentials.Update(options => options.AntiVirusUpdateEmailSettings = setup);
        return Ok();
    }

    [HttpPost]
    public Task<ValidateCredentialsResponse> ValidatePop3Mail([FromBody] AntiVirusOptions setup)
        => SignInAsync(new Pop3Client(), setup);

    [HttpPost]
    public Task<ValidateCredentialsResponse> ValidateImapMail([FromBody] AntiVirusOptions setup)
        => SignInAsync(new ImapClient(), setup);

    /// <summary>The download login at the portal, and how many daily files the mirror lists for it.</summary>
    [HttpPost]
    public async Task<ValidateCredentialsResponse> ValidateDailyDownload([FromBody] IdentificationSettings identification)
    {
        Credentials? login = identification?.DownloadCredentials;
        HttpStatusCode status = await portal.ValidateAsync(login?.Username!, login?.Password!, login?.EnableIgnoreProxy == true);
        if (status != HttpStatusCode.OK)
            return new ValidateCredentialsResponse { message = $"The portal refused the login ({(int)status} {status})." };
        string? mirror = (await settings.GetSettings()).DailyMirrorVersion;
        int files = mirror is null ? 0 : (await portal.ValidateToGetIndex(login!.Username, login.Password, mirror)).Count;
        return new ValidateCredentialsResponse { issuccessful = true, message = "The download login works.", indexcount = files };
    }

    /// <summary>Sends a test mail to <paramref name="to"/> with the SMTP settings sent.</summary>
    [HttpPost]
    public async Task<ValidateCredentialsResponse> SendTestEmail(string to, [FromBody] AntiVirusOptions setup, CancellationToken cancellationToken)
    {
        ClientStateSendSettings? state = setup?.AdditionalSettings?.ClientStateSendSettings;
        SmtpSettings? smtp = setup?.AdditionalSettings?.SmtpSettings;
        Credentials? login = setup?.IdentificationSettings?.SmtpCredentials;
        bool loginRequired = setup?.IdentificationSettings?.IsRequiredSmtpAuthentication == true;
        string? problem = SmtpTestMail.SettingsProblem(state?.EmailSender, to, state?.EmailCC, smtp?.Address, smtp?.PortNumber,
            loginRequired, login?.Username, out int port);
        if (problem is null)
        {
            MimeMessage message = new();
            message.From.Add(MailboxAddress.Parse(state!.EmailSender.Trim()));
            message.To.Add(MailboxAddress.Parse(to.Trim()));
            if (!string.IsNullOrWhiteSpace(state.EmailCC)) message.Cc.Add(MailboxAddress.Parse(state.EmailCC.Trim()));
            message.Subject = "Test mail of " + (setup!.IdentificationSettings?.VesselName ?? "the Guardian server");
            message.Body = new TextPart("plain") { Text = "This test mail confirms the server's mail settings." };
            (bool ok, string? detail) = await SmtpTestMail.SendAsync(smtp!.Address.Trim(), port, Mail.GetSocketOptionsFromSecurityType(smtp.SecurityType),
                loginRequired ? (login!.Username, login.Password ?? "") : null, message, SmtpTestMail.Timeout, cancellationToken);
            if (ok) return new ValidateCredentialsResponse { issuccessful = true, message = $"The test mail was sent to {to.Trim()}." };
            problem = detail;
        }
        return new ValidateCredentialsResponse { message = "Sending test email failed - " + problem };
    }

    /// <summary>Connects to the update mailbox and signs in with the e-mail login, within the test deadline.</summary>
    private static async Task<ValidateCredentialsResponse> SignInAsync(MailService client, AntiVirusOptions setup)
    {
        UpdateServerSettings? server = setup?.AdditionalSettings?.UpdateServerSettings;
        Credentials? login = setup?.IdentificationSettings?.EmailCredentials;
        using (client)
        {
            if (string.IsNullOrWhiteSpace(server?.Address) || !int.TryParse(server.PortNumber?.Trim(), out int port) || port is < 1 or > 65535)
                return new ValidateCredentialsResponse { message = "The mail server or its port is not set." };
            using CancellationTokenSource deadline = new(SmtpTestMail.Timeout);
            client.Timeout = (int)SmtpTestMail.Timeout.TotalMilliseconds;
            try
            {
                await client.ConnectAsync(server.Address.Trim(), port, Mail.GetSocketOptionsFromSecurityType(server.SecurityType), deadline.Token);
                await client.AuthenticateAsync(login?.Username?.Trim() ?? "", login?.Password ?? "", deadline.Token);
                await client.DisconnectAsync(true, deadline.Token);
                return new ValidateCredentialsResponse { issuccessful = true, message = $"Signed in to {server.Address.Trim()}." };
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return new ValidateCredentialsResponse { message = $"FAILED to sign in to {server.Address.Trim()}:{port}: {ex.Message}" };
            }
        }
    }
}
