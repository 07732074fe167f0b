/*
 * Holds one discovered host's record as published: addressing, OS, hardware, security product and
 * log-collector state, plus sighting dates. NetworkDevice keeps it as it is and derives its
 * display values from it.
 */
using System;
using System.Collections.Generic;

namespace Guardian.Models.NetworkDiscovery
{
    public class ClientInfo
    {
        public string Id { get; set; }
        public string Hostname { get; set; }
        public string Vendor { get; set; }
        /// <summary>
        /// NetworkDevice takes the first non-blank entry as the device's MAC; a null or all-blank
        /// list leaves it with none.
        /// </summary>
        public IList<string> MacAddresses { get; set; }
        public string Ip { get; set; }
        public bool Pingable { get; set; }
        /// <summary>
        /// NetworkDevice counts a device as trusted only when this is NodeType.Trusted, not from
        /// Trusted below.
        /// </summary>
        public NodeType Type { get; set; }
        public bool Trusted { get; set; }
        public string ReasonTrusted { get; set; }
        public bool Hidden { get; set; }
        /// <summary>
        /// NetworkDevice honours this only for devices that are not trusted.
        /// </summary>
        public bool Suppressed { get; set; }
        public string Os { get; set; }
        public string OsVersion { get; set; }
        public string OsBuild { get; set; }
        public string OsType { get; set; }
        public string HardwareManufacturer { get; set; }
        public string HardwareModel { get; set; }
        public string EsetSigdate { get; set; }
        public string EsetVersion { get; set; }
        public bool EsetActivated { get; set; }
        public string EsetProductVersion { get; set; }
        public string EsetProduct { get; set; }
        public string ClientVersion { get; set; }
        public long LogcollectorFlags { get; set; }
        public int LogcollectorDays { get; set; }
        public DateTime? LogcollectorLastGenerated { get; set; }
        public DateTime? LogcollectorLastSent { get; set; }
        public bool LogcollectorTrigger { get; set; }
        public DateTime? FirstSeenDate { get; set; }
        public DateTime? LastSeenDate { get; set; }
        public bool Shutdown { get; set; }
    }
}
