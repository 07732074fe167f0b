/*
 * Maps one audit log entry from a client, tied to its owning Client row through ClientId. The
 * members marked [JsonIgnore] are left out of JSON: the key, both send flags, ClientId and Client.
 * Serialized output therefore carries only Time, Type, Description, Source, User and LogSaveDate.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Eset;

public class AuditLog : IIdentityKeyedLog, IClientFkLog
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [JsonIgnore] public long?  Id           { get; set; }
    public              string Time         { get; set; }
    public              string Type         { get; set; }
    public              string Description  { get; set; }
    public              string Source       { get; set; }
    public              string User         { get; set; }
    [JsonIgnore] public bool    SendToServer                   { get; set; }
    [JsonIgnore] public bool    SendToApi                      { get; set; }
    public              DateTime LogSaveDate        { get; set; }

    [Required]
    [ForeignKey("Client")]
    [JsonIgnore] public long?  ClientId                   { get; set; }
    [JsonIgnore] public virtual Client Client             { get; set; }
}
