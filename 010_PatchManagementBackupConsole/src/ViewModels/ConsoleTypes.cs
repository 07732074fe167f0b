using Patch.Management.BackupConsole.States;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>One choice of <see cref="IConsoleDialogs.Choose"/>: the key it returns, its button text and look.</summary>
public sealed record DialogOption(string Key, string Text, bool Accent = false, bool Danger = false);

/// <summary>The local limits of the cloud copy; null is no local limit.</summary>
public sealed record CloudLimits(long? MaxKbps, long? DailyMb, long? MonthlyMb, string? Window);

/// <summary>A word or line and the colour it is read in.</summary>
public sealed record ToneText(string? Text, Tone Tone = Tone.Neutral);

/// <summary>A backed-up folder at the top of the tree.</summary>
public sealed record ExplorerRoot(string RootId, string Name, string? Kind, string? State);

/// <summary>A folder of a root; entry 0 is the root's top level.</summary>
public sealed record ExplorerFolder(string RootId, long EntryId, string Path, string Name);

/// <summary>A request the service refused or could not be asked; the message is the user text.</summary>
public sealed class ConsoleRequestException(string message, string? code) : Exception(message)
{
    public string? Code { get; } = code;
}
