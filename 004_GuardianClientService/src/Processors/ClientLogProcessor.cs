using Guardian.Client.Service.Extensions;
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Core.Enums;
using Guardian.Core.ESETTools;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Models.Eset;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Serilog;
using EsetClient = Guardian.EfCore.Models.Eset.Client;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// The endpoint product's logs: read since the last save, filtered by the settings' exclude list
/// and kept in the local log store; then sent to the server and marked sent.
/// </summary>
public class ClientLogProcessor(IEsetInformation eset, IClientLogRepository logs, IClientSettingsRepository settings,
    IServerWireProcessor wire, IPathHelper paths) : IClientLogProcessor
{
    private readonly ILogger _logger = Log.ForContext<ClientLogProcessor>();

    public async Task SaveClientLogs(CancellationToken ct = default)
    {
        DateTime now = DateTime.UtcNow;
        LogData? last = (await logs.GetLogDatas()).FirstOrDefault();
        string since = last is null ? "" : last.LastSaved.ToLocalTime().ToString(RmmTime.Format);

        RMMLogAll? answer = await eset.GetLogsAllAsync(since);
        if (answer?.Result is null)
        {
            if (answer?.Error is { } error) _logger.Warning("The endpoint product gave no logs: {Error}", error.text);
            return;
        }

        ClientSettings clientSettings = await settings.GetSettings();
        RMMAllLogsResult result = answer.Result.FilterLogs(clientSettings?.EsetLogsFilter ?? []);
        await Save<RMMVirusLogRecord, VirusLog>(result.Virlog?.Logs, now);
        await Save<RMMWarnLogRecord, WarnLog>(result.Warnlog?.Logs, now);
        await Save<RMMAuditLogRecord, AuditLog>(result.Auditlog?.Logs, now);
        await Save<RMMEPFWLogRecord, EpfwLog>(result.Epfwlog?.Logs, now);
        await Save<RMMUrlLogRecord, UrlLog>(result.Urllog?.Logs, now);
        await Save<RMMDeviceControllerLogRecord, DevCtrlLog>(result.Devctrllog?.Logs, now);
        await Save<RMMHIPSLogRecord, HipsLog>(result.Hipslog?.Logs, now);
        await logs.AddLogData(new LogData { LastSaved = now });
    }

    public async Task SendLogDataToServer(CancellationToken ct = default)
    {
        var batch = new EsetClient
        {
            VirusLogs = await Unsent<VirusLog>(),
            WarnLogs = await Unsent<WarnLog>(),
            AuditLogs = await Unsent<AuditLog>(),
            EpfwLogs = await Unsent<EpfwLog>(),
            UrlLogs = await Unsent<UrlLog>(),
            DevCtrlLogs = await Unsent<DevCtrlLog>(),
            HipsLogs = await Unsent<HipsLog>(),
        };
        int count = batch.VirusLogs.Count + batch.WarnLogs.Count + batch.AuditLogs.Count + batch.EpfwLogs.Count
                    + batch.UrlLogs.Count + batch.DevCtrlLogs.Count + batch.HipsLogs.Count;
        if (count == 0) return;

        if (!await wire.SendAsync(paths, "logs", batch, ConnectionEnum.EsetLogs, ct)) return;

        await MarkSent(batch.VirusLogs);
        await MarkSent(batch.WarnLogs);
        await MarkSent(batch.AuditLogs);
        await MarkSent(batch.EpfwLogs);
        await MarkSent(batch.UrlLogs);
        await MarkSent(batch.DevCtrlLogs);
        await MarkSent(batch.HipsLogs);
        _logger.Information("Sent {Count} endpoint product log entries to the server", count);
    }

    /// <summary>The record's fields are copied by name; the time is also kept as UTC where the row has a column for it.</summary>
    private async Task Save<TRecord, TLog>(List<TRecord>? records, DateTime now) where TLog : class, IClientFkLog, new()
    {
        if (records is not { Count: > 0 }) return;
        var rows = records.Select(record =>
        {
            var row = new TLog { LogSaveDate = now };
            foreach (var source in typeof(TRecord).GetProperties())
            {
                var target = typeof(TLog).GetProperty(source.Name);
                if (source.PropertyType == typeof(string) && target?.PropertyType == typeof(string))
                    target.SetValue(row, source.GetValue(record));
            }
            typeof(TLog).GetProperty("TimeUtc")?.SetValue(row, RmmTime.Parse(typeof(TLog).GetProperty("Time")!.GetValue(row) as string, TimeZoneInfo.Local));
            return row;
        }).ToList();
        await logs.AddRangeLogsAsync(rows);
    }

    private async Task<List<T>> Unsent<T>() where T : class
        => (await logs.GetLogsAsync<T>()).Where(row => !(bool)typeof(T).GetProperty("SendToServer")!.GetValue(row)!).ToList();

    private Task MarkSent<T>(List<T> rows) where T : class
    {
        rows.ForEach(row => typeof(T).GetProperty("SendToServer")!.SetValue(row, true));
        return rows.Count == 0 ? Task.CompletedTask : logs.UpdateRangeLogsAsync(rows);
    }
}
