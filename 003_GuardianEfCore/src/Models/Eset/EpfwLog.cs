/*
 * Maps one network-connection log entry, judged by its fields. It holds source and target
 * addresses in separate IPv4 and IPv6 columns, ports, protocol, process, user, rule name and id,
 * direction, threat, action, handling state and hash. Apart from the key, TimeUtc, the two send
 * flags, LogSaveDate and the client link, every field is a string. Ports and Inbound are therefore
 * stored and compared as text, so "80" sorts after "443".
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Eset;

public class EpfwLog : IIdentityKeyedLog, IClientFkLog
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [JsonIgnore] public    long?    Id                 { get; set; }
    /// <summary>
    /// Time keeps the received text and TimeUtc is an independent nullable column; nothing here
    /// derives one from the other. Any comparison on TimeUtc skips rows where it is null.
    /// </summary>
    public                 string   Time               { get; set; }
    public                 DateTime? TimeUtc           { get; set; }
    public                 string   Severity           { get; set; }
    public                 string   Event              { get; set; }
    public                 string   SourceIpv4         { get; set; }
    public                 string   SourceIpv6         { get; set; }
    public                 string   SourcePort         { get; set; }
    public                 string   TargetIpv4         { get; set; }
    public                 string   TargetIpv6         { get; set; }
    public                 string   TargetPort         { get; set; }
    public                 string   Protocol           { get; set; }
    public                 string   ProcessName        { get; set; }
    public                 string   UserName           { get; set; }
    public                 string   RuleName           { get; set; }
    public                 string   RuleNameId         { get; set; }
    public                 string   Inbound            { get; set; }
    public                 string   Threat             { get; set; }
    public                 string   DetectionEventId   { get; set; }
    public                 string   Action             { get; set; }
    public                 string   Handled            { get; set; }
    public                 string   Hash               { get; set; }
    public                 string   ExclusionAlertId   { get; set; }
    [JsonIgnore] public    bool     SendToServer       { get; set; }
    [JsonIgnore] public    bool     SendToApi          { get; set; }
    public                 DateTime LogSaveDate        { get; set; }

    [Required]
    [ForeignKey("Client")]
    [JsonIgnore] public long?  ClientId                   { get; set; }
    [JsonIgnore] public virtual Client Client             { get; set; }
}
