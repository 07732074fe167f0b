using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Guardian.EfCore.Models.Eset;

/// <summary>
/// The client's single record of the endpoint product's log read: when the logs were last saved
/// locally. AddLogData replaces it on every save.
/// </summary>
public class LogData
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public long?    Id          { get; set; }
    public DateTime LastSaved   { get; set; }
}
