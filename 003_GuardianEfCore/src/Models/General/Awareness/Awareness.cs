using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Guardian.EfCore.Models.General.Awareness;

/// <summary>
/// One crew member's awareness training result as the portal reports it, keyed by the portal's id.
/// </summary>
public class Awareness
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public string   Id           { get; set; }
    public string   ExamineeName { get; set; }
    public string   ExamineeId   { get; set; }
    public string   Email        { get; set; }
    public bool     Passed       { get; set; }
    public string   Ratio        { get; set; }
    public DateTime StartedAt    { get; set; }
    public DateTime CompletedAt  { get; set; }
    public string   SignoffDate  { get; set; }
}
