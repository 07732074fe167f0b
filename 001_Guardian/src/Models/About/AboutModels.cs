using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Components;

namespace Guardian.Models.About;

/// <summary>One line of the details window: a label, its value and an optional hint under it.</summary>
public sealed class AboutFact
{
    public AboutFact(string label, string value, string? hint = null, bool wrap = false, UiStatus valueStatus = UiStatus.Neutral)
    {
        Label = label;
        Value = value;
        Hint = hint;
        Wrap = wrap;
        ValueStatus = valueStatus;
    }

    public string Label { get; }
    public string Value { get; }
    public string? Hint { get; }

    /// <summary>A long value, such as a list of MAC addresses, that wraps rather than being cut.</summary>
    public bool Wrap { get; }

    public UiStatus ValueStatus { get; }

    /// <summary>The hint as the window shows it: blank hints are not shown.</summary>
    public string? ShownHint => string.IsNullOrWhiteSpace(Hint) ? null : Hint.Trim();
}

public sealed record AboutFactSection(string Title, IReadOnlyList<AboutFact> Facts);

public sealed record AboutInfoLine(string Label, string Value);

/// <summary>A support contact; an action row opens the mail program on its value.</summary>
public sealed record AboutContact(string Label, string Value, bool IsAction = false);

/// <summary>One computer in the About list.</summary>
public sealed class AboutComputerRow
{
    public AboutComputerRow(GuiComputer computer, bool isThisComputer, DateTime nowUtc)
    {
        Computer = computer;
        IsThisComputer = isThisComputer;
        Id = computer.Id;
        Name = string.IsNullOrWhiteSpace(computer.Hostname) ? AboutFactsBuilder.Unknown : computer.Hostname.Trim();
        IsServer = AboutFactsBuilder.IsServer(computer);
        Status = UiStatusMap.From(computer.Status);
        StatusText = AboutFactsBuilder.StatusWord(Status);
        LastSeenText = AboutFactsBuilder.Ago(computer.LastSeenUtc, nowUtc);
    }

    public GuiComputer Computer { get; }
    public string? Id { get; }
    public string Name { get; }
    public bool IsThisComputer { get; }
    public bool IsServer { get; }
    public UiStatus Status { get; }
    public string StatusText { get; }
    public string LastSeenText { get; }
}
