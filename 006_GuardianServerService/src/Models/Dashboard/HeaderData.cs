/*
 * Holds three plain strings for a header display, with no logic or defaults.
 */
namespace Guardian.Server.Service.Models.Dashboard
{
    public class HeaderData
    {
        public string VesselName { get; set; }
        public string ComputerName { get; set; }
        public string InstallType { get; set; }
    }
}
