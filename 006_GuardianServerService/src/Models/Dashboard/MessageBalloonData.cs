/*
 * Collects flags and one text value for message balloons; each nullable flag can stay unset, which
 * is distinct from false.
 */
namespace Guardian.Server.Service.Models.Dashboard
{
    public class MessageBalloonData
    {
        public bool? RogueNodesPresent { get; set; }
        public string NewUpdates { get; set; }
        public bool? NodeOutOfDate { get; set; }
        public bool? RmmDisabled { get; set; }
        public bool? IsEsetInstalled { get; set; }
        public bool? ShowNoLicenseMessage { get; set; }
    }
}
