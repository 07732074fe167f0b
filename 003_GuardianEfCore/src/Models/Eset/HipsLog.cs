/*
 * Maps one log entry of an application acting on a target. It holds the operation, the action
 * taken, the matching rule name and id, severity, the detection event id and handling state, and
 * links to its Client through ClientId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Eset;

public class HipsLog : IIdentityKeyedLog, IClientFkLog
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [JsonIgnore] public    long?    Id                 { get; set; }
    public                 string   Time               { get; set; }
    public                 DateTime? TimeUtc           { get; set; }
    public                 string   Severity           { get; set; }
    public                 string   Application        { get; set; }
    public                 string   Operation          { get; set; }
    public                 string   Target             { get; set; }
    public                 string   Action             { get; set; }
    public                 string   RuleName           { get; set; }
    public                 string   RuleNameId         { get; set; }
    public                 string   DetectionEventId   { get; set; }
    public                 string   Handled            { get; set; }
    /// <summary>
    /// The two send flags are stored columns but are marked [JsonIgnore], so they are never written
    /// to JSON or read from it; a deserialized entry starts with both false.
    /// </summary>
    [JsonIgnore] public    bool     SendToServer       { get; set; }
    [JsonIgnore] public    bool     SendToApi          { get; set; }
    public                 DateTime LogSaveDate        { get; set; }

    [Required]
    [ForeignKey("Client")]
    [JsonIgnore] public long?  ClientId                   { get; set; }
    [JsonIgnore] public virtual Client Client             { get; set; }
}
