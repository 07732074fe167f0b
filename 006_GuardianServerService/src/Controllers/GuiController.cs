using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Guardian.Core.ESETTools;
using Guardian.Core.Models.Eset;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Caching;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Mapping;
using Guardian.Server.Service.Models.Gui;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Serilog;
using ClientType = Guardian.EfCore.Models.ClientInfo.Type;

namespace Guardian.Server.Service.Controllers;

/// <summary>
/// The console's dashboard (admin pipe only): the snapshot with its ETag, its change events, the
/// detections, acknowledgements and computers, and the actions on one computer.
/// </summary>
[ApiController]
[AdminPipeOnly]
[Route("[controller]")]
public class GuiController(
    GuiSnapshotCache snapshots,
    IServerLogRepository logs,
    IAcknowledgementRepository acknowledgements,
    IClientInfoRepository clients,
    IServerSettingsRepository settings,
    IEsetInformation eset) : ControllerBase
{
    /// <summary>How often the event stream looks for a new snapshot version, and how long it may stay silent.</summary>
    public static readonly TimeSpan EventPoll = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(20);

    private static readonly ILogger Logger = Log.ForContext<GuiController>();

    [HttpGet("Snapshot")]
    public async Task<IActionResult> Snapshot(CancellationToken cancellationToken)
    {
        GuiSnapshot snapshot = await snapshots.GetAsync(cancellationToken);
        EntityTagHeaderValue etag = new($"\"{snapshot.Version}\"");
        Response.GetTypedHeaders().ETag = etag;
        if (Request.GetTypedHeaders().IfNoneMatch.Any(tag => tag.Compare(etag, useStrongComparison: false)))
        {
            return StatusCode(StatusCodes.Status304NotModified);
        }
        return Json(snapshot, GuiJsonContext.Default.GuiSnapshot);
    }

    /// <summary>Server-sent events: <c>event: snapshot</c> with the new version whenever it changes.</summary>
    [HttpGet("Events")]
    public async Task Events(CancellationToken cancellationToken)
    {
        Response.ContentType = "text/event-stream";
        Response.Headers.CacheControl = "no-cache";
        string? sent = null;
        DateTime lastWrite = DateTime.UtcNow;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                string? version = null;
                try
                {
                    version = (await snapshots.GetAsync(cancellationToken)).Version;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Warning(ex, "Gui events: the snapshot could not be built");
                }

                if (version is not null && version != sent)
                {
                    await Response.WriteAsync($"event: snapshot\ndata: {{\"version\":\"{version}\"}}\n\n", cancellationToken);
                    sent = version;
                    lastWrite = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow - lastWrite >= KeepAlive)
                {
                    await Response.WriteAsync(": keep-alive\n\n", cancellationToken);
                    lastWrite = DateTime.UtcNow;
                }
                await Response.Body.FlushAsync(cancellationToken);
                await Task.Delay(EventPoll, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The detections of the last <paramref name="days"/> days of one kind (all, threat, web,
    /// device), newest first, at most <paramref name="limit"/>, each with the acknowledgement that covers it.
    /// </summary>
    [HttpGet("Detections")]
    public async Task<IActionResult> Detections(int days = GuiSnapshotCache.DetectionDays, string? kind = GuiDetectionKind.All, int limit = 200)
    {
        string? filter = GuiDetectionKind.ParseFilter(kind);
        if (filter is null || days < 1 || limit < 1) return BadRequest();

        DetectionLogSelection selection = new()
        {
            Virus = filter is GuiDetectionKind.All or GuiDetectionKind.Threat,
            Url = filter is GuiDetectionKind.All or GuiDetectionKind.Web,
            DevCtrl = filter is GuiDetectionKind.All or GuiDetectionKind.Device,
            Epfw = filter is GuiDetectionKind.All,
        };
        RecentDetectionLogs found = await logs.GetDetectionLogsSince(DateTime.UtcNow.AddDays(-days), selection, limit);
        DetectionAcknowledgements acks = await acknowledgements.GetAcknowledgementsForLogs(found);
        string Host(long? clientId) => clientId is { } id && found.HostnamesByClientId.TryGetValue(id, out string? host) ? host : "";

        IEnumerable<GuiDetection> rows = found.VirusLogs.Select(l => Row(l.TimeUtc ?? l.LogSaveDate, Host(l.ClientId), GuiDetectionKind.Threat,
                l.ThreatName, l.ObjectURI, l.ScannerID, l.ActionTaken, l.ThreatHandled, acks.Virus, l.Id))
            .Concat(found.UrlLogs.Select(l => Row(l.TimeUtc ?? l.LogSaveDate, Host(l.ClientId), GuiDetectionKind.Web,
                Uri.TryCreate(l.ObjectURI, UriKind.Absolute, out Uri? uri) ? uri.Host : l.ObjectURI, l.ObjectURI, l.ScannerID, l.ActionTaken, l.Handled, acks.Url, l.Id)))
            .Concat(found.DevCtrlLogs.Select(l => Row(l.TimeUtc ?? l.LogSaveDate, Host(l.ClientId), GuiDetectionKind.Device,
                string.Join(" ", new[] { l.Manufacturer, l.Model }.Where(s => !string.IsNullOrWhiteSpace(s))), "", l.User, l.ActionId, null, acks.DevCtrl, l.Id)))
            .Concat(found.EpfwLogs.Select(l => Row(l.TimeUtc ?? l.LogSaveDate, Host(l.ClientId), GuiDetectionKind.Other,
                l.Threat ?? l.Event, l.TargetIpv4 ?? l.TargetIpv6, l.ProcessName, l.Action, l.Handled, acks.Epfw, l.Id)));
        return Json(rows.OrderByDescending(r => r.TimeUtc).Take(limit).ToList(), GuiJsonContext.Default.ListGuiDetection);
    }

    [HttpGet("Acknowledgements")]
    public async Task<IActionResult> Acknowledgements(int days = GuiSnapshotCache.DetectionDays)
    {
        if (days < 1) return BadRequest();
        List<AcknowledgementSummary> since = await acknowledgements.GetAcknowledgementsSince(DateTime.UtcNow.AddDays(-days));
        return Json(since.Select(AcknowledgementMapping.ToGui).ToList(), GuiJsonContext.Default.ListGuiAcknowledgement);
    }

    /// <summary>The computers running the Guardian client, with their status by the computer status rule.</summary>
    [HttpGet("Computers")]
    public async Task<IActionResult> Computers(CancellationToken cancellationToken)
    {
        List<ClientInfo> installed = await clients.GetClientInfosByType(ClientType.Installed);
        UpdateSettings updateSetting = (await settings.GetSettings()).UpdateSetting;
        IReadOnlyDictionary<string, DetectionLogCounts> detections = await snapshots.GetDetectionsByHostAsync(cancellationToken);
        Dictionary<string, ClientFactsSummary> facts = (await clients.GetFactsSummaries()).ToDictionary(f => f.ClientInfoId);
        DateTime now = DateTime.UtcNow;

        List<GuiComputer> rows = installed.OrderBy(c => c.Hostname).Select(c =>
        {
            (string status, string reason) = GuiComputerStatus.Evaluate(c, updateSetting, now);
            DetectionLogCounts? counts = c.Hostname is not null && detections.TryGetValue(c.Hostname, out DetectionLogCounts? d) ? d : null;
            facts.TryGetValue(c.Id, out ClientFactsSummary? summary);
            return new GuiComputer
            {
                Id = c.Id,
                Hostname = c.Hostname ?? "",
                Role = GuiComputerRole.Of(c.Hostname),
                Os = c.Os ?? "",
                Engine = c.EsetVersion ?? "",
                Status = status,
                Why = reason ?? "",
                Detections30d = counts is null ? 0 : counts.Virus + counts.Url + counts.DevCtrl + counts.Epfw,
                LastSeenUtc = c.LastSeenDate,
                GuardianVersion = c.ClientVersion ?? "",
                RmmEnabled = c.EsetRmmEnabled,
                LastScan = GuiComputerMapping.ForConsole(summary?.LastScan),
                LastUpdate = GuiComputerMapping.ForConsole(summary?.LastUpdate),
            };
        }).ToList();
        return Json(rows, GuiJsonContext.Default.ListGuiComputer);
    }

    [HttpGet("Computers/{id}/Facts")]
    public async Task<IActionResult> Facts(string id)
    {
        ClientInfo? row = await clients.GetClientInfoById(id);
        if (row is null) return NotFound();
        return Json(GuiComputerMapping.ForConsole(await clients.GetFacts(id), row), GuiJsonContext.Default.GuiComputerFacts);
    }

    /// <summary>
    /// Queues an action for a client computer: 404 when there is no such computer, 409 when the
    /// action is unknown or the computer cannot take it (no Guardian client, or its endpoint
    /// product's RMM is off for an update or scan).
    /// </summary>
    [HttpPost("Computers/{id}/Actions/{name}")]
    public async Task<IActionResult> Action(string id, string name)
    {
        ClientInfo? row = await clients.GetClientInfoById(id);
        if (row is null) return NotFound();
        string? parsed = GuiComputerAction.Parse(name);
        if (parsed is null || row.Type != ClientType.Installed || string.IsNullOrWhiteSpace(row.Hostname)) return Conflict();

        if (parsed == GuiComputerAction.CollectLogs)
        {
            row.LogcollectorTrigger = true;
            await clients.AddorUpdateClientInfo(row);
            return Accepted();
        }

        if (!row.EsetRmmEnabled) return Conflict();
        SettingsClient? client = await settings.GetSettingsClientByHostname(row.Hostname);
        if (client is null)
        {
            await settings.CreateNewClient(row.Hostname);
            client = await settings.GetSettingsClientByHostname(row.Hostname);
        }
        await settings.QueueClientAction(client.Id!.Value, parsed == GuiComputerAction.Update
            ? ClientActions.ClientActionsEnum.TriggerEsetUpdate
            : ClientActions.ClientActionsEnum.StartEsetScan);
        return Accepted();
    }

    /// <summary>Whether the endpoint product on this server answers RMM calls, and why not.</summary>
    [HttpGet("Diagnostics/Rmm")]
    public async Task<IActionResult> RmmDiagnostics()
    {
        RMMStatusApplication? application = await eset.GetApplicationInfoAsync();
        GuiRmmDiagnostics diagnostics = application switch
        {
            null => new GuiRmmDiagnostics { Allowed = false, Error = "The endpoint protection product did not answer (not installed, or RMM is off)." },
            { Error: { } error } => new GuiRmmDiagnostics { Allowed = false, Error = VendorText.Strip(error.text) },
            _ => new GuiRmmDiagnostics { Allowed = true },
        };
        return Json(diagnostics, GuiJsonContext.Default.GuiRmmDiagnostics);
    }

    private static GuiDetection Row(DateTime time, string computer, string kind, string? name, string? objectUri, string? foundBy,
        string? action, string? handled, Dictionary<long, Acknowledgement> acks, long? logId)
    {
        Acknowledgement? ack = logId is { } id && acks.TryGetValue(id, out Acknowledgement? a) ? a : null;
        return new GuiDetection
        {
            TimeUtc = DateTime.SpecifyKind(time, time.Kind == DateTimeKind.Local ? DateTimeKind.Local : DateTimeKind.Utc).ToUniversalTime(),
            Computer = computer,
            Kind = kind,
            Name = name ?? "",
            ObjectUri = objectUri ?? "",
            FoundBy = VendorText.Strip(foundBy) ?? "",
            Action = action ?? "",
            Handled = handled?.Trim().ToLowerInvariant() switch
            {
                "true" or "1" or "yes" => true,
                "false" or "0" or "no" => false,
                _ => null,
            },
            Acknowledged = ack is not null,
            Ack = AcknowledgementMapping.ToGuiDetectionAck(ack),
        };
    }

    private ContentResult Json<T>(T value, JsonTypeInfo<T> typeInfo)
        => Content(JsonSerializer.Serialize(value, typeInfo), "application/json");
}
