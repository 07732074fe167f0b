using Guardian.EfCore.Models.Settings;

namespace Guardian.Core.Models.Settings
{
    /// <summary>
    /// Every member is nullable; a null value means the portal sent no change for it, not that it
    /// should be cleared.
    /// </summary>
    public class SettingsPortalResponse
    {
        /// <summary>
        /// The name of the vessel.
        /// </summary>
        public string? Vessel_name { get; set; }

        /// <summary>
        /// Changes for the server including update settings and intervals.
        /// </summary>
        public Server_Changes? Server_changes { get; set; }

        /// <summary>
        /// List of ASAP server actions.
        /// </summary>
        public string[]? Asap_server_actions { get; set; }

        /// <summary>
        /// List of client changes including intervals and client-specific settings.
        /// </summary>
        public List<Client_Changes>? Client_changes { get; set; }

        /// <summary>
        /// List of ASAP client actions.
        /// </summary>
        public Asap_Client_Actions[]? Asap_client_actions { get; set; }

        /// <summary>
        /// Indicates if XML downloads are available.
        /// </summary>
        public bool? Xml_downloads_available { get; set; }

        /// <summary>
        /// The current server time.
        /// </summary>
        public string? Server_time { get; set; }

        /// <summary>
        /// Indicates if there are news messages available.
        /// </summary>
        public bool? has_news_messages { get; set; }
    }

    /// <summary>
    /// Represents the server changes including intervals and update settings.
    /// </summary>
    public class Server_Changes
    {
        /// <summary>
        /// Update settings for the server.
        /// </summary>
        public UpdateSettings? UpdateSetting { get; set; }

        /// <summary>
        /// Interval in seconds to send log data to the API.
        /// </summary>
        public int? SendLogDataToApiIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to send log collector data to the API.
        /// </summary>
        public int? SendLogCollectorToApiIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to send client info to the API.
        /// </summary>
        public int? SendClientInfoToApiIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to download ESET updates.
        /// </summary>
        public int? DownloadEsetUpdatesSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to download ESET licenses.
        /// </summary>
        public int? DownloadLicenseIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds for network scanning.
        /// </summary>
        public int? NetworkScanIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to sync settings to the server.
        /// </summary>
        public int? SettingsSyncIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to get settings from the server.
        /// </summary>
        public int? SettingsGetIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to sync ESET XML settings to clients.
        /// </summary>
        public int? EsetXmlSettingsSyncIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to check for weekly updates by API.
        /// </summary>
        public int? CheckWeeklyUpdatesByApi { get; set; }

        /// <summary>
        /// Interval in seconds to check for weekly updates by database.
        /// </summary>
        public int? CheckWeeklyUpdatesByDatabase { get; set; }

        /// <summary>
        /// Interval in seconds to download ESET policies.
        /// </summary>
        public int? DownloadEsetPoliciesSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to send ESET configuration.
        /// </summary>
        public int? SendEsetConfigurationSeconds { get; set; }

        /// <summary>
        /// The name of the vessel.
        /// </summary>
        public string? VesselName { get; set; }

        /// <summary>
        /// Daily mirror version.
        /// </summary>
        public string? DailyMirrorVersion { get; set; }

        /// <summary>
        /// List of log filter rules.
        /// </summary>
        public List<string>? LogFilterRules { get; set; }

        /// <summary>
        /// List of log event IDs.
        /// </summary>
        public List<int>? LogEventIds { get; set; }

        /// <summary>
        /// List of ESET log filters.
        /// </summary>
        public List<string>? EsetLogsFilter { get; set; }
    }

    /// <summary>
    /// Represents the client changes including intervals and client-specific settings.
    /// </summary>
    public class Client_Changes
    {
        /// <summary>
        /// The node ID of the client.
        /// </summary>
        public string? Node_id { get; set; }

        /// <summary>
        /// The hostname of the client.
        /// </summary>
        public string? Hostname { get; set; }

        /// <summary>
        /// Interval in seconds to save ESET logs.
        /// </summary>
        public int? SaveEsetLogsIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to send client info to the server.
        /// </summary>
        public int? SendClientInfoToServerIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to send ESET logs to the server.
        /// </summary>
        public int? SendEsetLogsToServerIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to sync client settings.
        /// </summary>
        public int? SyncClientSettingsIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to sync client ESET licenses.
        /// </summary>
        public int? SyncClientEsetLicensesIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to sync client ESET updates.
        /// </summary>
        public int? SyncClientEsetUpdatesIntervalSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to sync client log collector requests.
        /// </summary>
        public int? SyncClientLogcollectorRequestSeconds { get; set; }

        /// <summary>
        /// Interval in seconds to sync client application logs.
        /// </summary>
        public int? SyncClientApplicationLogs { get; set; }

        /// <summary>
        /// Interval in seconds to sync client ESET XML.
        /// </summary>
        public int? SyncClientEsetXml { get; set; }

        /// <summary>
        /// Interval in seconds to sync client ESET policies.
        /// </summary>
        public int? SyncClientEsetPolicies { get; set; }

        /// <summary>
        /// Interval in seconds to sync client log collector data.
        /// </summary>
        public int? SyncClientLogcollectorDataSeconds { get; set; }

        /// <summary>
        /// Age of client log collector data in seconds.
        /// </summary>
        public int? ClientLogcollectorDataAge { get; set; }
    }

    /// <summary>
    /// Represents the client actions including ASAP actions.
    /// </summary>
    public class Asap_Client_Actions
    {
        /// <summary>
        /// The node ID of the client.
        /// </summary>
        public string? Node_id { get; set; }

        /// <summary>
        /// The hostname of the client.
        /// </summary>
        public string? Hostname { get; set; }

        /// <summary>
        /// List of client actions.
        /// </summary>
        public string[]? ClientActions { get; set; }
    }

    /// <summary>
    /// Represents the settings to be sent to the portal.
    /// </summary>
    public class SettingsToPortal
    {
        /// <summary>
        /// Server settings for the portal.
        /// </summary>
        public ServerSettingsPortal? ServerSettings { get; set; }

        /// <summary>
        /// List of client settings for the portal.
        /// </summary>
        public IList<SettingsClient?>? ClientSettings { get; set; }
    }

    /// <summary>
    /// Represents the settings to be sent to the portal for AV devices.
    /// </summary>
    public class SettingsToPortalAV
    {
        /// <summary>
        /// Server settings for the portal (AV devices).
        /// </summary>
        public ServerSettingsPortal? ServerSettings { get; set; }
    }
}
