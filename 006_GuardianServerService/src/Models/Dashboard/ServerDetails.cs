/*
 * Wraps a single IP address string as its own settable model.
 */
namespace Guardian.Server.Service.Models.Dashboard
{
    public class ServerDetails
    {
        public string IpAddress { get; set; }
    }
}
