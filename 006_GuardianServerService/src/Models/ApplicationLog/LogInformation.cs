/*
 * Holds one log entry's timestamp and location string as a plain settable pair.
 */
using System;

namespace Guardian.Server.Service.Models.ApplicationLog
{
    public class LogInformation
    {
        public DateTime LogTime { get; set; }
        public string LogLocation { get; set; }
    }
}
