/*
 * Carries last-connected times as strings and connection check results for the email update and
 * SMTP client connections.
 */
namespace Guardian.Server.Service.Models.EsetUpdate;

public class EmailUpdateViewModel
{
    public string LastTimeEmailUpdateConnected { get; set; }
    public bool LastEmailUpdateConnectionCheck { get; set; }
    public string LastTimeSendClientEmailConnected { get; set; }
    public string LastSmtpClientConnectionCheck { get; set; }
}
