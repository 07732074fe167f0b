/*
 * Holds dashboard values as settable properties; several flags are nullable bools, so null can
 * mean "not set" as distinct from false.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Guardian.Core.Models.Eset;

namespace Guardian.Server.Service.Models.Dashboard
{
    public class Dashboard
    {
        public List<EsetComponentInfo> EsetComponents { get; set; }
        public string ProtectionStatus { get; set; }
        public string LicenseValidDate { get; set; }
        public string UpdateType { get; set; }
        public string LastUpdate { get; set; }
        public bool RmmEnabled { get; set; }
        public bool IsEsetInstalled { get; set; }
        public bool? ShowNoLicenseMessage { get; set; }
        public bool IsEsetUpToDate { get; set; }
        public bool? IsEsetActivated { get; set; }
        /// <summary>
        /// This attribute excludes the activation state when the object is serialized with
        /// System.Text.Json, so it only travels in memory.
        /// </summary>
        [JsonIgnore]
        public Core.ESETTools.EsetActivationState Activation { get; set; }
    }
}
