namespace Patch.Management.BackupConsole.Views;

using System.Windows.Controls;

/// <summary>One device (<see cref="ViewModels.DevicePageViewModel"/>).</summary>
public partial class DeviceView : UserControl
{
	public DeviceView() => InitializeComponent();
}
