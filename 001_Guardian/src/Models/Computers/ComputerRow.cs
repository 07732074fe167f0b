using CommunityToolkit.Mvvm.ComponentModel;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Components;
using Guardian.Helpers;
using Guardian.Models.About;
using Guardian.Models.Settings;

namespace Guardian.Models.Computers;

/// <summary>
/// One computer of the Computers page, with its texts ready for display. EngineBehind is set by the
/// page against the reference engine of the current snapshot.
/// </summary>
public sealed partial class ComputerRow : ObservableObject
{
    public ComputerRow(GuiComputer computer, TimeDisplay display, DateTime nowUtc)
    {
        Computer = computer;
        Id = computer.Id;
        Name = string.IsNullOrWhiteSpace(computer.Hostname) ? "Unknown computer" : computer.Hostname.Trim();
        IsServer = AboutFactsBuilder.IsServer(computer);
        RoleText = IsServer ? "Server" : "Client";
        Os = string.IsNullOrWhiteSpace(computer.Os) ? AboutFactsBuilder.Unknown : computer.Os.Trim();
        Engine = string.IsNullOrWhiteSpace(computer.Engine) ? AboutFactsBuilder.Unknown : computer.Engine.Trim();
        EngineNumber = EngineVersion.Number(computer.Engine);
        Status = UiStatusMap.From(computer.Status);
        StatusText = AboutFactsBuilder.StatusWord(Status);
        Why = AboutFactsBuilder.Strip(computer.Why);
        Detections30d = computer.Detections30d;
        LastSeenText = AboutFactsBuilder.Ago(computer.LastSeenUtc, nowUtc);
        var online = Status == UiStatus.Ok;
        LastScanText = EndpointActivityText.Scan(computer.LastScan, display) ?? AboutFactsBuilder.Unknown;
        LastUpdateText = EndpointActivityText.Update(computer.LastUpdate, display, online) ?? AboutFactsBuilder.Unknown;
        LastUpdateStatus = EndpointActivityText.UpdateStatus(computer.LastUpdate, online);
        GuardianVersion = string.IsNullOrWhiteSpace(computer.GuardianVersion) ? AboutFactsBuilder.Unknown : computer.GuardianVersion.Trim();
    }

    public GuiComputer Computer { get; }
    public string? Id { get; }
    public string Name { get; }
    public bool IsServer { get; }
    public string RoleText { get; }
    public string Os { get; }
    public string Engine { get; }
    public long? EngineNumber { get; }
    public UiStatus Status { get; }
    public string StatusText { get; }
    public string? Why { get; }
    public int Detections30d { get; }
    public string LastSeenText { get; }
    public string LastScanText { get; }
    public string LastUpdateText { get; }
    public UiStatus LastUpdateStatus { get; }
    public string GuardianVersion { get; }

    /// <summary>The computer's engine is older than the reference engine.</summary>
    [ObservableProperty]
    private bool _engineBehind;
}
