namespace Guardian.Modals.GuardianLogs.ViewModel;

/// <summary>One level picker: a display Name and the log codes it covers.</summary>
public sealed record LevelFilter(string Name, IReadOnlyCollection<string> Codes)
{
    /// <summary>
    /// Show the name in the box caption and picker.
    /// </summary>
    public override string ToString() => Name;
}
