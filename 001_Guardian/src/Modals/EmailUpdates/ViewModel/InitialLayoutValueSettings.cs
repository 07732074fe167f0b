using System.Windows;

namespace Guardian.Modals.EmailUpdates.ViewModel;

/// <summary>
/// The wizard layout for one update method: headers, which parts are visible, and the grid
/// positions ({row, column}) or rows of the parts that move. Locations left null mean row 0.
/// </summary>
public class InitialLayoutValueSettings
{
    public string? UpdateMethodHeader { get; set; }
    public string? SettingsServerHeader { get; set; }
    public string? ValidationFirstGroupHeader { get; set; }
    public Visibility ClientStateCheckBoxVisibility { get; set; }
    public Visibility ExternalMailSettingsVisibility { get; set; }
    public Visibility SmtpVisibility { get; set; }
    public Visibility CredentialsVisibility { get; set; }
    public Visibility NoAdditionalSettingsVisibility { get; set; }
    public Visibility AdditionalSettingsVisibility { get; set; }
    public Visibility AdditionalSettingsSmtpVisibility { get; set; }
    public Visibility AdditionalSettingsClientStateSendVisibility { get; set; }
    public Visibility SmtpTab4MailExportVisibility { get; set; }
    public Visibility SmtpTab4Visibility { get; set; }
    public int[]? CredentialsGridLocation { get; set; }
    public int[]? SmtpGridLocation { get; set; }
    public int? AdditionalClientStateSendSettingsLocation { get; set; }
    public int? AdditionalSmtpSettingsLocation { get; set; }
    public int? SmtpTab4Location { get; set; }
}
