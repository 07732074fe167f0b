/*
 * License response holding a server time and three optional license slots that share one file
 * shape; a slot stays null when the payload omits it.
 */
namespace Guardian.Core.Models.License
{
    public class LicenseUpdate
    {
        public string? server_time { get; set; }
        public LicenseFile? ees_license { get; set; }
        public LicenseFile? ess_license { get; set; }
        public LicenseFile? eea_license { get; set; }
        
        /// <summary>
        /// Each license file carries its id, expiry date, a sha256 string and base64-encoded
        /// content.
        /// </summary>
        public class LicenseFile
        {
            public string eset_license_id { get; set; }
            public string eset_expiration_date { get; set; }
            public string sha256 { get; set; }
            public string base64_data { get; set; }
        }
    }
}
