/*
 * Mutable detection record in which every field except Id is nullable. EdrEventRow.From reads
 * LogType, ThreatName, RawThreatName, ThreatFlags, Severity, ObjectType and FirstSeenTime from it.
 */
namespace Guardian.Modals.InsightThreats.Model
{
    public class ThreatDetails
    {
        public int Id { get; set; }
        public string? LogType { get; set; }
        public string? ThreatType { get; set; }
        public string? ThreatName { get; set; }
        public string? ThreatFlags { get; set; }
        public string? Severity { get; set; }
        public string? ScannerId { get; set; }
        public string? EngineVersion { get; set; }
        public string? ObjectType { get; set; }
        /// <summary>
        /// This is stored as text, and EdrEventRow shows it without parsing it.
        /// </summary>
        public string? FirstSeenTime { get; set; }
        public string? Hash { get; set; }
        public string? DetectionEventID { get; set; }
        public string? RawThreatName { get; set; }
    }
}
