namespace Guardian.Modals.EmailUpdates.ViewModel;

/// <summary>One row of the wizard's summary: a setting with its stored and its new value.</summary>
public class SummarySetting
{
    public string? SettingName { get; set; }
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
}
