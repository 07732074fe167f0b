/*
 * Stores one exam row holding a SID number, JSON text, a status and a creation time in Unix
 * milliseconds, which Created exposes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Guardian.EfCore.Models.General.Awareness;

[Table("AwarenessExams")]
public class AwarenessExam
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)] public int Id { get; set; }
    [Required] public string SidNumber { get; set; }
    [Required] public string Json      { get; set; }
    public ExamStatus State { get; set; }

                          public long CreatedUnixMs { get; set; }
    /// <summary>
    /// The getter returns UTC clock time with Kind Unspecified. The setter treats Local or
    /// Unspecified values as local time. For example, a CreatedUnixMs of 1500 reads back as 1.5
    /// seconds after the Unix epoch.
    /// </summary>
    [NotMapped] public DateTime   Created            { get => DateTimeOffset.FromUnixTimeMilliseconds(CreatedUnixMs).DateTime; set => CreatedUnixMs = new DateTimeOffset(value).ToUnixTimeMilliseconds(); }
}
