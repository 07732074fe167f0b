/*
 * Maps one web-access log entry: the object URI, target IPv4 and IPv6 addresses, process, user,
 * hash, scanner, rule id, action taken and handling state, plus severity and event text. The entry
 * links to a Client through ClientId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Eset;

public class UrlLog : IIdentityKeyedLog, IClientFkLog
{
    /// <summary>
    /// Id is an identity key hidden from JSON. Serialized entries carry no key, and deserialized
    /// ones arrive with Id null, so they can be added as new rows and the database assigns the
    /// value.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [JsonIgnore] public           long?    Id                 { get; set; }
    public                 string    Time               { get; set; }
    public                 DateTime? TimeUtc            { get; set; }
    public                 string    Severity           { get; set; }
    public                 string    Event              { get; set; }
    public                 string    RuleNameId         { get; set; }
    public                 string    ActionTaken        { get; set; }
    public                 string    ObjectURI          { get; set; }
    public                 string    ProcessName        { get; set; }
    public                 string    UserName           { get; set; }
    public                 string    Hash               { get; set; }
    public                 string    TargetIpv4         { get; set; }
    public                 string    TargetIpv6         { get; set; }
    public                 string    ScannerID          { get; set; }
    public                 string    DetectionEventId   { get; set; }
    public                 string    Handled            { get; set; }
    [JsonIgnore] public    bool      SendToServer       { get; set; }
    [JsonIgnore] public    bool      SendToApi          { get; set; }
    public                 DateTime  LogSaveDate        { get; set; }

    [Required]
    [ForeignKey("Client")]
    [JsonIgnore] public long?  ClientId                   { get; set; }
    [JsonIgnore] public virtual Client Client             { get; set; }
}
