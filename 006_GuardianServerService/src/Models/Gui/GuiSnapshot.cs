namespace Guardian.Server.Service.Models.Gui;

/// <summary>
/// Full dashboard snapshot the console polls and receives as server-sent events.
/// </summary>
public sealed class GuiSnapshot
{
    public string? Version { get; set; }
    public DateTime GeneratedAt { get; set; }
    public string? Overall { get; set; }
    public GuiProtection? Protection { get; set; }
    public GuiEngine? Engine { get; set; }
    public GuiActivation? Activation { get; set; }
    public GuiLicense? License { get; set; }
    public List<GuiComponent> Components { get; set; } = [];
    public List<GuiModule> Modules { get; set; } = [];
    public GuiComputerCounts? Computers { get; set; }
    public GuiDetectionCounts? Detections30d { get; set; }
    public string? UpdateMethod { get; set; }
    public bool? UpdateMethodFromPortal { get; set; }
    public DateTime? LastUpdateUtc { get; set; }
    public DateTime? NextUpdateUtc { get; set; }
    public int UnknownDevices { get; set; }
}

/// <summary>
/// Whether an RMM action is allowed, with Error giving the reason when it is not.
/// </summary>
public sealed class GuiRmmDiagnostics
{
    public bool Allowed { get; set; }
    public string? Error { get; set; }
}
