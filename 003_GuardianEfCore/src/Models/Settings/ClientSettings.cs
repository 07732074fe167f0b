/*
 * Entity holding one client's timing values and log filters, linked one-to-one to a SettingsClient
 * through ClientId. The repository fills the intervals when it creates a client. It also copies
 * UpdateSetting and the three filter lists from the server settings row. Id, ClientId and Client
 * are omitted from JSON, so a serialized copy carries only the values.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Settings;

public class ClientSettings
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [JsonIgnore]
    public long? Id { get; set; }

    /// <summary>
    /// CreateNewClient sets this to 60; the attribute itself assigns nothing to the property.
    /// </summary>
    [DefaultValue(30)] public int SaveEsetLogsIntervalSeconds { get; set; }
    public int SendEsetLogsToServerIntervalSeconds { get; set; }
    public int SyncClientSettingsIntervalSeconds { get; set; }
    public int SendClientInfoToServerIntervalSeconds { get; set; }
    public int SyncClientEsetUpdatesIntervalSeconds { get; set; }
    public int SyncClientEsetLicensesIntervalSeconds { get; set; }

    public int SyncClientLogcollectorRequestSeconds { get; set; }
    public int SyncClientLogcollectorDataSeconds { get; set; }
    public int SyncClientApplicationLogs { get; set; }
    public int SyncClientEsetXml { get; set; }
    public int SyncClientEsetPolicies { get; set; }
    public int ClientLogcollectorDataAge { get; set; }
    public UpdateSettings UpdateSetting { get; set; }
    public IList<string>? LogFilterRules { get; set; }
    public IList<int>? LogEventIds { get; set; }
    public IList<string>? EsetLogsFilter { get; set; }


    [Required] [ForeignKey("SettingsClient")] [JsonIgnore] public long? ClientId { get; set; }
    [JsonIgnore] public virtual SettingsClient? Client { get; set; }
}
