/*
 * Result of one ping: target address, its IPStatus outcome, and optional extra text.
 */
using System.Net.NetworkInformation;

namespace Guardian.Core.Models.Tools
{
    public class PingTest
    {
        public string? IpAddress { get; set; }
        public IPStatus Status { get; set; }
        public string? AdditionalInfo { get; set; }
    }
}
