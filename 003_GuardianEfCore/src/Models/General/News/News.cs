using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Guardian.EfCore.Models.General.News;

/// <summary>
/// One cyber-security news item received from the portal; IsRead is kept per server.
/// </summary>
public class News
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int      Id         { get; set; }
    public string   Subject    { get; set; }
    public string   Message    { get; set; }
    public string   Url        { get; set; }
    public DateTime NewsDate   { get; set; }
    public bool     IsRead     { get; set; }
    public DateTime CreatedAt  { get; set; }
    public DateTime ModifiedAt { get; set; }
}
