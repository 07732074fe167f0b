namespace Patch.Management.BackupConsole.ViewModels;

// Appearance and the icon-rail expansion the user chose.
public interface IConsolePreferences
{
    Appearance Appearance { get; set; }

    // Whether the icon rail is expanded.
    bool RailExpanded { get; set; }
}


// User-facing decisions of a view model, implemented by the host.
public interface IConsoleDialogs
{
    /// <summary>
    /// With danger set, the host shows the confirm action as destructive.
    /// </summary>
    bool Confirm(string title, string body, string confirmText,
        bool danger = false);

    /// <summary>
    /// Null when the user closes the dialog without a choice.
    /// </summary>
    string? Choose(string title, string body,
        IReadOnlyList<DialogOption> options);

    /// <summary>
    /// Null on cancel; with required set, an empty reason cannot be confirmed.
    /// </summary>
    string? AskReason(string title, string body, string confirmText,
        bool required, bool danger = false);

    // The recovery code is shown once in a window the administrator closes.
    void ShowRecoveryCode(string title, string code);

    /// <summary>
    /// Returns the edited limits, or null when the user cancels.
    /// </summary>
    CloudLimits? EditCloudLimits(CloudLimits current);
}
