/*
 * Turns the current server log records held by a repository into flat view models for an insight
 * display. One method builds a per-client summary of how many logs of each of four kinds the
 * client has. The other loads those four kinds for a single client and maps each record into the
 * shared ThreatDetails shape, tagged with a LogType label. The only state is the repository passed
 * to the constructor, which both methods query on every call.
 */
using Guardian.EfCore.Models.Eset;
using EsetClient = Guardian.EfCore.Models.Eset.Client;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Models.Insight;
using Guardian.Server.Service.Processors.Interfaces;

namespace Guardian.Server.Service.Processors
{
    public class InsightProcessor : IInsightProcessor
    {
        /// <summary>
        /// Only dependency; nothing is cached here, so each call goes back to the repository.
        /// </summary>
        private readonly IServerLogRepository _serverLogRepository;

        public InsightProcessor(IServerLogRepository serverLogRepository)
        {
            _serverLogRepository = serverLogRepository;
        }

        /// <summary>
        /// Produces one summary per client returned by the current-logs query, in the same order. A
        /// missing log collection counts as zero, so a client whose HIPS logs were not loaded
        /// reports HipsLogsCount 0.
        /// </summary>
        public async Task<List<InsightInformation>> GetInsightInformation()
        {
            List<EsetClient>? serverLogs = await _serverLogRepository.GetCurrentServerLogs();
            List<InsightInformation> insightInfo = new List<InsightInformation>();

            foreach (EsetClient client in serverLogs)
            {
                InsightInformation info = new InsightInformation
                {
                    ClientName = client.ClientHostname,
                    ClientId = (int)client.Id.Value,
                    EpfwLogsCount = client.EpfwLogs?.Count ?? 0,
                    HipsLogsCount = client.HipsLogs?.Count ?? 0,
                    UrlLogsCount = client.UrlLogs?.Count ?? 0,
                    VirusLogsCount = client.VirusLogs?.Count ?? 0
                };

                insightInfo.Add(info);
            }

            return insightInfo;
        }

        /// <summary>
        /// Despite its name, this gathers all four log kinds for the client. The four repository
        /// calls are awaited one after another. Results are appended as virus, then HIPS, then
        /// firewall, then URL, so entries arrive grouped by LogType.
        /// </summary>
        public async Task<List<ThreatDetails>> GetCurrentVirusLogsByClientId(int clientId)
        {
            List<VirusLog>? virusLogs = await _serverLogRepository.GetCurrentVirusLogsByClientId(clientId);
            List<HipsLog>? hipsLogs = await _serverLogRepository.GetCurrentHipsLogsByClientId(clientId);
            List<EpfwLog>? epfwLogs = await _serverLogRepository.GetCurrentEpfwLogsByClientId(clientId);
            List<UrlLog> urlLogs = await _serverLogRepository.GetCurrentUrlLogsByClientId(clientId);

            // Capacity is the sum of the four counts. With 3 virus, 2 HIPS, 5 firewall and 1 URL
            // log it is 11, exactly the number of entries the loops below add.
            List<ThreatDetails> threatDetails = new List<ThreatDetails>(virusLogs.Count + hipsLogs.Count + epfwLogs.Count + urlLogs.Count);

            foreach (VirusLog virusLog in virusLogs)
            {
                threatDetails.Add(new ThreatDetails
                {
                    Id = (int)(virusLog?.Id ?? 0),
                    LogType = "Virus",
                    ThreatType = virusLog.ThreatType,
                    ThreatName = virusLog?.ThreatName,
                    ThreatFlags = virusLog.ThreatFlags,
                    Severity = virusLog.Severity,
                    ScannerId = virusLog.ScannerID,
                    ObjectType = virusLog.ObjectType,
                    FirstSeenTime = virusLog.FirstSeenTime,
                    EngineVersion = virusLog.EngineVersion,
                    Hash = virusLog.Hash,
                    DetectionEventID = virusLog.DetectionEventID,
                    RawThreatName = virusLog.RawThreatName
                });
            }

            // HIPS fields map into the shared shape by position: operation becomes ThreatType,
            // rule name becomes ThreatName, action becomes ThreatFlags, application becomes
            // ScannerId and target becomes ObjectType. Hash and RawThreatName stay unset.
            foreach (HipsLog hipsLog in hipsLogs)
            {
                threatDetails.Add(new ThreatDetails
                {
                    Id = (int)(hipsLog?.Id ?? 0),
                    LogType = "HIPS",
                    ThreatType = hipsLog?.Operation,
                    ThreatName = hipsLog?.RuleName,
                    ThreatFlags = hipsLog?.Action,
                    Severity = hipsLog?.Severity,
                    ScannerId = hipsLog?.Application,
                    ObjectType = hipsLog?.Target,
                    FirstSeenTime = hipsLog?.Time,
                    DetectionEventID = hipsLog?.DetectionEventId
                });
            }

            foreach (EpfwLog epfwLog in epfwLogs)
            {
                string src = string.IsNullOrEmpty(epfwLog?.SourceIpv4) ? epfwLog?.SourceIpv6 : epfwLog.SourceIpv4;
                string target = string.IsNullOrEmpty(epfwLog?.TargetIpv4) ? epfwLog?.TargetIpv6 : epfwLog.TargetIpv4;

                threatDetails.Add(new ThreatDetails
                {
                    Id = (int)(epfwLog?.Id ?? 0),
                    LogType = "Firewall",
                    ThreatType = epfwLog?.Event,
                    ThreatName = $"{src} → {target}:{epfwLog?.TargetPort}",
                    ThreatFlags = epfwLog?.Action,
                    Severity = epfwLog?.Severity,
                    ScannerId = epfwLog?.ProcessName,
                    ObjectType = epfwLog?.Protocol,
                    FirstSeenTime = epfwLog?.Time,
                    DetectionEventID = epfwLog?.DetectionEventId,
                    RawThreatName = epfwLog?.RuleName
                });
            }

            // URL entries put the object URI in ThreatName and the process name in ObjectType;
            // RawThreatName is left unset.
            foreach(UrlLog urlLog in urlLogs)
            {
                threatDetails.Add(new ThreatDetails
                {
                    Id = (int)(urlLog?.Id ?? 0),
                    LogType = "URL",
                    ThreatType = urlLog?.Event,
                    ThreatName = urlLog?.ObjectURI,
                    ThreatFlags = urlLog?.ActionTaken,
                    Severity = urlLog?.Severity,
                    ScannerId = urlLog?.ScannerID,
                    ObjectType = urlLog?.ProcessName,
                    FirstSeenTime = urlLog?.Time,
                    Hash = urlLog?.Hash,
                    DetectionEventID = urlLog?.DetectionEventId
                });
            }

            return threatDetails;
        }
    }
}
