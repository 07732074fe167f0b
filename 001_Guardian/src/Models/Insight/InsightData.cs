/*
 * Carries one client's id and name alongside four per-category log counts, as plain settable
 * properties.
 */
namespace Guardian.Models.Insight
{
    public class InsightData
    {
        public int ClientId { get; set; }
        public string ClientName { get; set; }
        public int EpfwLogsCount { get; set; }
        public int UrlLogsCount { get; set; }
        public int VirusLogsCount { get; set; }
        public int HipsLogsCount { get; set; }
    }
}
