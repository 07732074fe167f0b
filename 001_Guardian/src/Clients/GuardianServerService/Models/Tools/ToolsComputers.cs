/*
 * Supplies the network view for tools pages. ToolsNetworkView holds the scanned clients as
 * ToolsClientInfo rows, each with id, hostname, node type, OS, log collector times and trigger,
 * and last-seen date.
 */
using System.Text.Json.Serialization;
using Guardian.Helpers;

namespace Guardian.Clients.GuardianServerService.Models.Tools;

public sealed class ToolsNetworkView
{
    public List<ToolsClientInfo> NetworkScanClients
    {
        get; set;
    }
}

public sealed class ToolsClientInfo
{
    /// <summary>
    /// Read through FlexibleStringConverter, as in the GUI models.
    /// </summary>
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Id
    {
        get; set;
    }

    public string? Hostname
    {
        get; set;
    }

    public ToolsNodeType Type
    {
        get; set;
    }

    public string? Os
    {
        get; set;
    }

    public DateTime? LogcollectorLastGenerated
    {
        get; set;
    }

    public DateTime? LogcollectorLastSent
    {
        get; set;
    }

    /// <summary>
    /// A plain bool that defaults to false when absent.
    /// </summary>
    public bool LogcollectorTrigger
    {
        get; set;
    }

    public DateTime? LastSeenDate
    {
        get; set;
    }
}
