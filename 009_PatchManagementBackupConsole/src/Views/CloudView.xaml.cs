namespace Patch.Management.BackupConsole.Views;

using System.Windows.Controls;

/// <summary>The cloud copy's limits (<see cref="ViewModels.CloudPageViewModel"/>).</summary>
public partial class CloudView : UserControl
{
	public CloudView() => InitializeComponent();
}
