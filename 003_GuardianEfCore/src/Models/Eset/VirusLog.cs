/*
 * Maps one threat-detection log entry. It records the threat's type, name, raw name and flags, and
 * its severity. It also records the scanner id, on-demand scan id and scanner sensitivity, and the
 * engine version. It holds the object's type and URI, the action taken and any error, and whether
 * the threat was handled and a restart is needed. It adds the user, process, circumstances,
 * first-seen time, hash and detection event id. All of these are strings as received; only TimeUtc
 * and LogSaveDate are typed dates.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Eset;

public class VirusLog : IIdentityKeyedLog, IClientFkLog
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [JsonIgnore] public           long?       Id                 { get; set; }
    public                 string       Time               { get; set; }
    public                 DateTime?    TimeUtc            { get; set; }
    public                 string       ThreatType         { get; set; }
    public                 string       ThreatName         { get; set; }
    public                 string       ThreatFlags        { get; set; }
    public                 string       Severity           { get; set; }
    public                 string       ScannerSensitivity { get; set; }
    public                 string       ScannerID          { get; set; }
    public                 string       OnDemandScanID     { get; set; }
    public                 string       EngineVersion      { get; set; }
    public                 string       ObjectType         { get; set; }
    public                 string       ObjectURI          { get; set; }
    public                 string       ActionTaken        { get; set; }
    public                 string       ActionError        { get; set; }
    public                 string       ThreatHandled      { get; set; }
    public                 string       NeedRestart        { get; set; }
    public                 string       UserName           { get; set; }
    public                 string       ProcessName        { get; set; }
    public                 string       Circumstances      { get; set; }
    public                 string       FirstSeenTime      { get; set; }
    public                 string       Hash               { get; set; }
    /// <summary>
    /// This class spells the property DetectionEventID, while UrlLog, HipsLog and EpfwLog use
    /// DetectionEventId. Code or JSON that matches it by name must use each class's own casing.
    /// </summary>
    public                 string       DetectionEventID   { get; set; }
    public                 string       RawThreatName      { get; set; }
    [JsonIgnore] public    bool         SendToServer       { get; set; }
    [JsonIgnore] public    bool         SendToApi          { get; set; }
    public                 DateTime     LogSaveDate        { get; set; }

    /// <summary>
    /// [Required] on the nullable ClientId makes its column non-nullable, so each entry must belong
    /// to a Client before it can be saved.
    /// </summary>
    [Required]
    [ForeignKey("Client")]
    [JsonIgnore] public long?  ClientId                   { get; set; }
    [JsonIgnore] public virtual Client Client             { get; set; }
}
