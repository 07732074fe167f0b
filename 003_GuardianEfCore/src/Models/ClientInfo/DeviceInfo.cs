using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Guardian.EfCore.Models.ClientInfo;

/// <summary>
/// A peripheral device seen on a client computer, either from the endpoint product's device
/// control log or from the client's own USB scan (<see cref="DeviceInfoSource"/>).
/// </summary>
public class DeviceInfo
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public string   Id               { get; set; }
    public string   Source           { get; set; }
    public string   Hostname         { get; set; }
    public string   Serial           { get; set; }
    public string   Manufacturer     { get; set; }
    public string   Model            { get; set; }
    public string   ClassId          { get; set; }
    public string   Version          { get; set; }
    public string   MediaSize        { get; set; }
    public DateTime FirstSeen        { get; set; }
    public DateTime LastSeen         { get; set; }
    public string   LastEventDetails { get; set; }
    public string   LastActionId     { get; set; }
    public string   LastSeverity     { get; set; }
    public string   LastUser         { get; set; }
    public string   LastGroup        { get; set; }
}
