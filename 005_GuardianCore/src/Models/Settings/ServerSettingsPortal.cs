/*
 * Extends ServerSettings with an optional vessel name and a version number string.
 */
using Guardian.EfCore.Models.Settings;

namespace Guardian.Core.Models.Settings
{
    public class ServerSettingsPortal : ServerSettings
    {
        public string? VesselName { get; set; }
        public string? VersionNumber { get; set; }
    }
}
