/*
 * Describes one client as stored in the database: a generated string key, its network identity,
 * flags for trust, visibility and suppression, OS and hardware details, the Eset* status fields,
 * the client version, log-collector settings and first and last seen times. The class is a flat EF
 * Core entity with no behaviour. Every property except DeviceInfos maps to a column, so adding or
 * renaming one changes the table schema.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.ClientInfo;

public class ClientInfo
{
    /// <summary>
    /// Id is the primary key and the database fills it on insert, so new rows are added with it
    /// unset; the trailing note gives ClientId as another name for it.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public              string             Id                   { get; set; } // AKA: ClientId
    /// <summary>
    /// [NotMapped] keeps DeviceInfos out of the table. It lives only on the in-memory object and
    /// has no initializer, so it is null on a row loaded from the database.
    /// </summary>
    [NotMapped] public  List<DeviceInfo>   DeviceInfos          { get; set; }
    public              string             Hostname             { get; set; }
    public              string             Vendor               { get; set; }
    public              IList<string>      MacAddresses         { get; set; }
    public              string             Ip                   { get; set; }
    public              bool               Pingable             { get; set; }
    public              Type               Type                 { get; set; }
    public              bool               Trusted              { get; set; }
    public              string             ReasonTrusted        { get; set; }
    public              bool               Hidden               { get; set; }
    public              bool               Suppressed           { get; set; }
    /// <summary>
    /// SuppressedDate is nullable and set separately from Suppressed; nothing in this class keeps
    /// the two in step, so a row can have either one without the other.
    /// </summary>
    public              DateTime?          SuppressedDate       { get; set; }
    public              string             Os                   { get; set; }
    public              string             OsVersion            { get; set; }
    public              string             OsBuild              { get; set; }
    public              string             OsType               { get; set; }
    public              string             HardwareManufacturer { get; set; }
    public              string             HardwareModel        { get; set; }
    public string EsetSigdate { get; set; }
    public string EsetVersion { get; set; }
    public bool EsetActivated { get; set; }
    public string EsetProductVersion { get; set; } // version of the ESET client product
    public string EsetProduct { get; set; } // name of the ESET client product

    public              string      ClientVersion              { get; set; }

    public              long        LogcollectorFlags          { get; set; }   // bitmask of the collected log types
    public              int         LogcollectorDays           { get; set; }   // lookback days the client applies when collecting
    public              DateTime?   LogcollectorLastGenerated  { get; set; }   // UTC time the client last generated a log file
    public              DateTime?   LogcollectorLastSent       { get; set; }   // UTC time the client last sent a log file to the API
    public              bool        LogcollectorTrigger        { get; set; }   // server-side request for the client to collect logs

    public              DateTime?   FirstSeenDate              { get; set; }
    public              DateTime?   LastSeenDate               { get; set; }

    public              bool        Shutdown                   { get; set; }

    public              bool        EsetRmmEnabled             { get; set; }
}
