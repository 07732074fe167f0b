/*
 * Entity recording one server action and whether it has run; its key is database-generated and
 * omitted from JSON.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Settings;

public class ServerActions
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [JsonIgnore]
    public long? Id { get; set; }

    public ServerActionsEnum Action { get; set; }
    public bool Triggered { get; set; }
}
