/*
 * Stores one client host by hostname and IP text under a database-generated Id, and gathers every
 * log type that points back to it through ClientId. The collections are virtual navigations with
 * no initializer, so they stay null unless the query loads them.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Eset;

public class Client
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [JsonIgnore] public long? Id               { get; set; }
    public              string ClientHostname  { get; set; }
    public              string ClientIpAdres   { get; set; }

    public virtual List<AuditLog>     AuditLogs    { get; set; }
    public virtual List<DevCtrlLog>   DevCtrlLogs  { get; set; }
    public virtual List<VirusLog>     VirusLogs    { get; set; }
    public virtual List<WarnLog>      WarnLogs     { get; set; }
    public virtual List<HipsLog>      HipsLogs     { get; set; }
    public virtual List<EpfwLog>      EpfwLogs     { get; set; }
    public virtual List<UrlLog>       UrlLogs      { get; set; }
    public virtual List<EventLogInfo> EventLogs    { get; set; }
}
