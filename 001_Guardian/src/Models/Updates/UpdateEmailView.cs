/*
 * Mutable holder for the last connection times and check results of email updates and the SMTP
 * client, with an empty constructor.
 */
namespace Guardian.Models.Updates;

public class UpdateEmailView
{
    public string LastTimeEmailUpdateConnected { get; set; }
    public bool LastEmailUpdateConnectionCheck { get; set; }
    public string LastTimeSendClientEmailConnected { get; set; }
    public string LastSmtpClientConnectionCheck { get; set; }
    
    public UpdateEmailView()
    {
        
    }
}
