using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Guardian.EfCore.Models.General.Awareness;

/// <summary>
/// A named value of the awareness sync (for example the last sync mark); names are unique.
/// </summary>
public class AwarenessState
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int    Id            { get; set; }
    [Required] public string Name { get; set; }
    public string Data          { get; set; }
    public long   CreatedUnixMs { get; set; }
}
