namespace Patch.Management.BackupConsole.Views;

using System.Windows.Controls;

/// <summary>The enrolled devices (<see cref="ViewModels.DevicesPageViewModel"/>).</summary>
public partial class DevicesView : UserControl
{
	public DevicesView() => InitializeComponent();
}
