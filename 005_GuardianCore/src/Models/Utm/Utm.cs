/*
 * Dashboard report model nested in an outer Utm class. A dashboard holds executive, security and
 * general sections plus a time window. Every section is a set of named, nullable lists of the same
 * hit-and-byte row type.
 */
namespace Guardian.Core.Models.Utm
{
    public class Utm
    {
        /// <summary>
        /// Any section may be null when the source omits it, so readers must null-check each
        /// section before walking its lists.
        /// </summary>
        public class UtmDashboard
        {
            public Executive? executive { get; set; }
            public Security? security { get; set; }
            public General? general { get; set; }
            public Metadata? metadata { get; set; }
        }

        /// <summary>
        /// Start and end of the interval the figures cover.
        /// </summary>
        public class Metadata
        {
            public DateTime startTime { get; set; }
            public DateTime endTime { get; set; }
        }

        /// <summary>
        /// Shares three list names with Security, but each section holds its own lists.
        /// </summary>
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
            public List<UtmLogDataset>? blocked_url_categories { get; set; }
            public List<UtmLogDataset>? blocked_destinations { get; set; }
            public List<UtmLogDataset>? blocked_applications { get; set; }
            public List<UtmLogDataset>? blocked_application_categories { get; set; }
            public List<UtmLogDataset>? blocked_protocols { get; set; }
        }

        /// <summary>
        /// index_column is the row's label within its list. hits and bytes are long, so totals
        /// above int.MaxValue (2,147,483,647) still fit.
        /// </summary>
        public class UtmLogDataset
        {
            public string? index_column { get; set; }
            public long hits { get; set; }
            public long bytes { get; set; }
        }
    }
}
