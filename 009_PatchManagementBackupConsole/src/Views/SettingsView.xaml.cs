namespace Patch.Management.BackupConsole.Views;

using System.Windows.Controls;

/// <summary>A group of settings (<see cref="ViewModels.SettingsPageViewModel"/>): Settings, Store, and Cloud under its limits.</summary>
public partial class SettingsView : UserControl
{
	public SettingsView() => InitializeComponent();
}
