/*
 * Received is zero, so an unset status reads as Received.
 */
namespace Guardian.EfCore.Models.General.Awareness;

public enum ExamStatus
{
  Received = 0,
  Sent = 1,
  Failed = 2
}
