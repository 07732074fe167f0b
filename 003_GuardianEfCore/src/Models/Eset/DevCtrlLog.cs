/*
 * Maps one device-control log entry for a client: the device's class, maker, model, version,
 * serial and media size, plus event details, action id, severity, user and group. Time holds text
 * as received. TimeUtc is a separate nullable DateTime column that nothing here derives from Time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Eset;

public class DevCtrlLog : IIdentityKeyedLog, IClientFkLog
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [JsonIgnore] public     long?     Id           { get; set; }
    public                  string    Time         { get; set; }
    public                  DateTime? TimeUtc      { get; set; }
    public                  string    Severity     { get; set; }
    public                  string    User         { get; set; }
    public                  string    Group        { get; set; }
    public                  string    ClassId      { get; set; }
    public                  string    Manufacturer { get; set; }
    public                  string    Model        { get; set; }
    public                  string    Version      { get; set; }
    public                  string    Serial       { get; set; }
    public                  string    MediaSize    { get; set; }
    public                  string    EventDetails { get; set; }
    public                  string    ActionId     { get; set; }
    [JsonIgnore] public     bool      SendToServer { get; set; }
    [JsonIgnore] public     bool      SendToApi    { get; set; }
    public                  DateTime  LogSaveDate  { get; set; }

    /// <summary>
    /// ClientId is nullable in C#, but [Required] makes its column non-nullable. A row can
    /// therefore be saved only once ClientId or the Client navigation is set; when only Client is
    /// given, EF Core fills ClientId from it.
    /// </summary>
    [Required]
    [ForeignKey("Client")]
    [JsonIgnore] public  long?     ClientId   { get; set; }
    [JsonIgnore] public virtual Client Client { get; set; }
}
