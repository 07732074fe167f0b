/*
 * Holds update-related strings and an optional license type; a null LicenseType means none was
 * assigned.
 */
namespace Guardian.Server.Service.Models.Dashboard
{
    public class DashboardGui
    {
        public string LatestX86Update { get; set; }
        public string LatestX64Update { get; set; }
        public string DailyUpdate { get; set; }
        public string LatestUpdate { get; set; }
        public Guardian.Core.Options.LicenseTypeEnum? LicenseType { get; set; }
    }
}
