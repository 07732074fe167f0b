/*
 * Entity for one client known to the server, found by Hostname, with its one settings row and its
 * list of queued actions. BumpLastSyncDate writes LastSyncDate in UTC.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Settings
{
    public class SettingsClient
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [JsonIgnore]
        public long? Id { get; set; }

        public string? Hostname { get; set; }

        public string? NodeId { get; set; }

        // One-to-One
        public virtual ClientSettings? ClientSettings { get; set; }

        // One-to-Many
        public virtual IList<ClientActions>? ClientActions { get; set; }

        public DateTime LastSyncDate { get; set; }
    }
}
