/*
 * Describes the nested response shape for UTM reports. UtmResponse holds executive, security and
 * general sections plus metadata with a start and end time. Each section is a set of optional
 * lists of UtmLogDataset rows, one per index_column value with hit and byte totals. The snake_case
 * and lower-case property names are used as they stand, so with default System.Text.Json settings
 * they bind to JSON keys spelled exactly the same way.
 */
namespace Guardian.Clients.GuardianServerService.Models.Utm;

public class Utm
{
    public class UtmResponse
    {
        public Executive? executive { get; set; }

        public Security? security { get; set; }

        public General? general { get; set; }

        public Metadata? metadata { get; set; }
    }

    public class Metadata
    {
        /// <summary>
        /// Both times are non-nullable, so a missing value reads as DateTime.MinValue.
        /// </summary>
        public DateTime startTime { get; set; }

        public DateTime endTime { get; set; }
    }

    public class General
    {
        public List<UtmLogDataset>? blocked_protocols { get; set; }

        public List<UtmLogDataset>? geographic_destinations { get; set; }

        public List<UtmLogDataset>? blocked_clients { get; set; }

        public List<UtmLogDataset>? blocked_destinations { get; set; }
    }

    public class Executive
    {
        public List<UtmLogDataset>? clients { get; set; }

        public List<UtmLogDataset>? domains { get; set; }

        public List<UtmLogDataset>? url_categories { get; set; }

        public List<UtmLogDataset>? destinations { get; set; }

        public List<UtmLogDataset>? applications { get; set; }

        public List<UtmLogDataset>? application_categories { get; set; }

        public List<UtmLogDataset>? protocols { get; set; }
    }

    public class Security
    {
        public List<UtmLogDataset>? blocked_clients { get; set; }

        public List<UtmLogDataset>? blocked_destinations { get; set; }

        public List<UtmLogDataset>? blocked_applications { get; set; }

        public List<UtmLogDataset>? blocked_application_categories { get; set; }

        public List<UtmLogDataset>? blocked_protocols { get; set; }

        public List<UtmLogDataset>? blocked_url_categories { get; set; }
    }

    public class UtmLogDataset
    {
        public string? index_column { get; set; }

        /// <summary>
        /// hits and bytes are long, so totals beyond the int range fit, and absent values read as
        /// 0.
        /// </summary>
        public long hits { get; set; }

        public long bytes { get; set; }
    }
}
