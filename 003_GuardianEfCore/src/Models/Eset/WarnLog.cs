/*
 * Maps one warning log entry for a client: severity, plugin id, code, user and user data as text.
 * It has only a text Time and no TimeUtc column, and links to a Client through ClientId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Eset;

public class WarnLog : IIdentityKeyedLog, IClientFkLog
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [JsonIgnore] public    long?    Id           { get; set; }
    public                 string   Time         { get; set; }
    public                 string   Severity     { get; set; }
    public                 string   PluginId     { get; set; }
    public                 string   Code         { get; set; }
    public                 string   User         { get; set; }
    public                 string   UserData     { get; set; }
    [JsonIgnore] public    bool     SendToServer { get; set; }
    [JsonIgnore] public    bool     SendToApi    { get; set; }
    public                 DateTime LogSaveDate  { get; set; }

    /// <summary>
    /// ClientId is [Required] even though it is nullable, so its column rejects nulls and the
    /// client must be set before saving.
    /// </summary>
    [Required]
    [ForeignKey("Client")]
    [JsonIgnore] public    long?    ClientId                   { get; set; }
    [JsonIgnore] public virtual Client Client { get; set; }
}
