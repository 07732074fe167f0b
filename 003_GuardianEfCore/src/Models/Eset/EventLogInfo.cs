/*
 * Maps one event-log record from a client: an event id and channel as text, an optional event time
 * and a list of property strings. The record is tied to a Client through ClientId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Eset;

public class EventLogInfo : IClientFkLog
{
    /// <summary>
    /// Unlike the identity keys of the other log classes, this Id is a string the database does not
    /// generate. The caller must assign a unique value before saving.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    [JsonIgnore] public string                Id              { get; set; }
    public              string                EventId         { get; set; }
    public              string                EventChannel    { get; set; }
    public              DateTime?             EventDateTime   { get; set; }
    public              IList<string>         EventProperties { get; set; }
    [JsonIgnore] public bool    SendToServer                   { get; set; }
    [JsonIgnore] public bool    SendToApi                      { get; set; }
    public              DateTime LogSaveDate        { get; set; }

    [Required]
    [ForeignKey("Client")]
    [JsonIgnore] public long?  ClientId                   { get; set; }
    [JsonIgnore] public virtual Client Client             { get; set; }
}
