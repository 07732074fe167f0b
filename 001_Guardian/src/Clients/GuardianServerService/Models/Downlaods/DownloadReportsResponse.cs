/*
 * Reports download outcome as a result flag plus a message text.
 */
namespace Guardian.Clients.GuardianServerService.Models.Downlaods;

public class DownloadReportsResponse
{
    public bool result
    {
        get; set;
    }

    public string message
    {
        get; set;
    }
}
