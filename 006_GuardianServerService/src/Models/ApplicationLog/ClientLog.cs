/*
 * Groups a list of log entries under one client name, with no logic.
 */
using System.Collections.Generic;

namespace Guardian.Server.Service.Models.ApplicationLog
{
    public class ClientLog
    {
        public string ClientName { get; set; }
        public List<LogInformation> Logs { get; set; }
    }
}
