/*
 * Entity for the server-wide settings row. The repository seeds one empty row at construction if
 * the table is empty. It reads the lowest-Id row as the current settings. Every scalar is
 * nullable, so a freshly seeded row holds nulls rather than zeros.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Settings
{
    public class ServerSettings
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [JsonIgnore]
        public long? Id { get; set; }

        /// <summary>
        /// Null here means no value has been saved, which is the state of the seeded row.
        /// </summary>
        public int? SendLogDataToApiIntervalSeconds { get; set; }
        public int? SendLogCollectorToApiIntervalSeconds { get; set; }
        public int? SendClientInfoToApiIntervalSeconds { get; set; }
        public int? DownloadEsetUpdatesSeconds { get; set; }
        public int? NetworkScanIntervalSeconds { get; set; }
        public int? DownloadLicenseIntervalSeconds { get; set; }
        /// <summary>
        /// CreateNewClient copies this value and the three lists below into each new client's
        /// ClientSettings.
        /// </summary>
        public UpdateSettings UpdateSetting { get; set; }
        public int? SettingsSyncIntervalSeconds { get; set; }
        public int? EsetXmlSettingsSyncIntervalSeconds { get; set; }
        public int? CheckWeeklyUpdatesByDatabase { get; set; }
        public int? CheckWeeklyUpdatesByApi { get; set; }
        public int? SettingsGetIntervalSeconds { get; set; }
        public int? DownloadEsetPoliciesSeconds { get; set; }
        public int? SendEsetConfigurationSeconds { get; set; }
        public bool? HasNewMessages { get; set; }
        public string? DailyMirrorVersion { get; set; }
        public IList<string>? LogFilterRules { get; set; }
        public IList<int>? LogEventIds { get; set; }
        public IList<string>? EsetLogsFilter { get; set; }

    }
}
