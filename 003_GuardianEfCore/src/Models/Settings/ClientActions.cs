/*
 * Entity for one action queued for one client: the action kind, a Triggered flag, and the owning
 * client's key and navigation. Those last two are omitted from JSON along with Id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;


namespace Guardian.EfCore.Models.Settings;

public class ClientActions
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [JsonIgnore]
    public long? Id { get; set; }

    public ClientActionsEnum Action { get; set; }
    /// <summary>
    /// Reset to false whenever the action is queued again, and set true by
    /// MarkClientActionsTriggered.
    /// </summary>
    public bool Triggered { get; set; }


    [Required] [ForeignKey("SettingsClient")] [JsonIgnore] public long? ClientId { get; set; }
    [JsonIgnore] public virtual SettingsClient? Client { get; set; }

    public enum ClientActionsEnum
    {
        TriggerEsetUpdate = 1,
        ClearCache = 2,
        TriggerLogcollector = 3,
        StartEsetScan = 4,
        RunResearch = 5,
        RunEsetProtectSetup = 6
    }
}
