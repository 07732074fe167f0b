using System.Net;
using System.Net.Http;
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.EmailUpdates;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Core.Secrets;
using Guardian.Servers.Stubs;
using Guardian.Tests.Server;
using netDumbster.smtp;
using CredentialOptions = Guardian.Core.Options.CredentialOptions;
using PortalUtm = Guardian.Core.Models.Utm.Utm;

namespace Guardian.ConsoleApi.Tests;

/// <summary>What the console passes through from the portal, and its mail tests against real mail servers on loopback.</summary>
[Collection(ConsoleCollection.Name)]
public sealed class PortalAndMailTests(ConsoleServer server)
{
    private ServerServiceClient Client => server.Client;

    [Fact]
    public async Task FirewallDashboardAndReportsComeFromThePortal()
    {
        using var portal = new PortalStandIn();
        portal.GiveUtmDashboard(new PortalUtm.UtmDashboard
        {
            executive = new PortalUtm.Executive { clients = [new PortalUtm.UtmLogDataset { index_column = "bridge-pc", hits = 42, bytes = 4096 }] },
        });
        byte[] pdf = "%PDF-1.4 security report"u8.ToArray();
        portal.GiveReport("security", pdf);

        // Behind the licence check: a stored portal login, as if an earlier login had succeeded.
        var config = server.Get<IConfigStore>();
        var credentials = server.Get<IWritableOptions<CredentialOptions>>();
        config.Set("ApiBaseUrl", portal.Url);
        credentials.Update(o => { o.Username = "vessel"; o.Password = "secret"; });
        try
        {
            var row = Assert.Single((await Client.GetFirewallDashboardAsync()).executive!.clients!);
            Assert.Equal(("bridge-pc", 42L, 4096L), (row.index_column, row.hits, row.bytes));

            using var report = await Client.GetLongRunning("Tools/DownloadSecurityReport");
            Assert.Equal("application/pdf", report.Content.Headers.ContentType?.MediaType);
            Assert.Equal(pdf, await report.Content.ReadAsByteArrayAsync());
            using var missing = await Client.GetLongRunning("Tools/DownloadRiskAssessment");
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        }
        finally
        {
            config.Set("ApiBaseUrl", "http://127.0.0.1:9");
            credentials.Update(o => { o.Username = null!; o.Password = null!; });
        }
    }

    [Fact]
    public async Task MailTestsSucceedAgainstRealMailServers()
    {
        using var mailbox = new MailServer();
        using var smtp = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
        var setup = new EmailUpdatesSettings
        {
            IdentificationSettings = new IdentificationSettings
            {
                VesselName = "MV Testing",
                EmailCredentials = new Credentials { Username = MailServer.User, Password = MailServer.Password },
                SmtpCredentials = new Credentials(),
            },
            AdditionalSettings = new AdditionalSetting
            {
                UpdateServerSettings = new UpdateServerSettings { Address = "127.0.0.1", PortNumber = mailbox.Port.ToString() },
                SmtpSettings = new SmtpSettings { Address = "127.0.0.1", PortNumber = smtp.Configuration.Port.ToString() },
                ClientStateSendSettings = new ClientStateSendSettings { EmailSender = "server@ship.example", EmailCC = "master@ship.example" },
            },
        };

        var mail = await Client.RequestContent<ValidateCredentialsResponse, EmailUpdatesSettings>(HttpMethod.Post, "AntiVirus/SendTestEmail?to=bridge@ship.example", setup);
        Assert.True(mail.issuccessful, mail.message);
        var sent = Assert.Single(smtp.ReceivedEmail);
        Assert.Equal(("server@ship.example", "bridge@ship.example", "master@ship.example", "Test mail of MV Testing"),
            (sent.FromAddress.Address, Assert.Single(sent.ToAddresses).Address, Assert.Single(sent.CcAddresses).Address, sent.Subject));

        var pop3 = await Client.RequestContent<ValidateCredentialsResponse, EmailUpdatesSettings>(HttpMethod.Post, "AntiVirus/ValidatePop3Mail", setup);
        Assert.True(pop3.issuccessful, pop3.message);
        setup.AdditionalSettings.UpdateServerSettings.PortNumber = mailbox.ImapPort.ToString();
        var imap = await Client.RequestContent<ValidateCredentialsResponse, EmailUpdatesSettings>(HttpMethod.Post, "AntiVirus/ValidateImapMail", setup);
        Assert.True(imap.issuccessful, imap.message);
    }
}
