/*
 * Carries identifying strings and a version alongside lists of client and device records, with no
 * computation.
 */
using System.Collections.Generic;
using Guardian.EfCore.Models.ClientInfo;

namespace Guardian.Server.Service.Models.ClientStates
{
    public class ClientStates
    {
        public string VesselName { get; set; }
        public string UniqueId { get; set; }
        public string ServerVersion { get; set; }
        public string ServerHostname { get; set; }
        /// <summary>
        /// Neither list gets a default, so both stay null until a caller assigns them.
        /// </summary>
        public List<ClientInfo> Clients { get; set; }
        public List<DeviceInfo> Devices { get; set; }
    }
}
