namespace Patch.Management.Core.WindowsUpdate;

/// <summary>The host facts that pick its OS line: build, installation type, edition and architecture.</summary>
public sealed record WuLineFacts(int? Build, string? InstallationType, string? EditionId, string? Arch);
