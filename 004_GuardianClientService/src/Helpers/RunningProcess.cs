namespace Guardian.Client.Service.Helpers;

/// <summary>A running process as <see cref="ProcessQuery"/> reads it: its command line and creation time (UTC).</summary>
public sealed record RunningProcess(string? CommandLine, DateTime? Created);
