/*
 * Stores acknowledgements of detection logs as an Acknowledgement header and its
 * AcknowledgementLog rows. The header records who made the acknowledgement, where it came from,
 * why and when. Each row copies one acknowledged log's class, host, time, name and process, and
 * points back to its header through AckId. AcknowledgementSummary pairs a header with a count for
 * reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Guardian.EfCore.Models.Eset;

public class Acknowledgement
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)] public string   AckId       { get; set; }
    public                                                   DateTime CreatedAtUtc { get; set; }
    public                                                   string   Actor        { get; set; }
    public                                                   string   Source       { get; set; }
    public                                                   string   Comment      { get; set; }
    public                                                   string   Reason       { get; set; }
    /// <summary>
    /// LogCount is stored as its own number and is not derived from Logs; nothing here ties it to
    /// Logs.Count.
    /// </summary>
    public                                                   int      LogCount     { get; set; }

    /// <summary>
    /// Logs starts as an empty list, so items can be added to a new instance without a null check.
    /// </summary>
    public virtual List<AcknowledgementLog> Logs { get; set; } = new();
}

public class AcknowledgementLog
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)] public long?  Id            { get; set; }
    [Required][ForeignKey("Acknowledgement")] public       string  AckId         { get; set; }
    public virtual                                             Acknowledgement Acknowledgement { get; set; }
    public                                                     string  LogClass      { get; set; }
    public                                                     string  Hostname      { get; set; }
    public                                                     string  Time          { get; set; }
    public                                                     string  Name          { get; set; }
    public                                                     string  Process       { get; set; }
}

public sealed class AcknowledgementSummary
{
    public Acknowledgement Acknowledgement { get; init; }
    public int MatchedCount { get; init; }
}
