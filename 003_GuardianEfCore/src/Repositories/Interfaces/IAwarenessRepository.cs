/*
 * Data access for awareness exams and a string state store keyed by name. Exams are listed, added
 * and updated, and state values are read and written by name.
 */
using Guardian.EfCore.Models.General.Awareness;

namespace Guardian.EfCore.Repositories.Interfaces;

public interface IAwarenessRepository
{
  // --- General: awareness exams ----------------------------------------

  Task<List<AwarenessExam>> GetAwarenessExams();
  Task<long> GetLastExamCreatedBySid(string sidNumber);
  Task<int> AddAwarenessExam(AwarenessExam exam);
  Task UpdateAwarenessExam(AwarenessExam exam);

  // --- General: key/value state ----------------------------------------

  Task<string> GetAwarenessStateByName(string name);
  Task SetAwarenessState(string name, string data);
}
