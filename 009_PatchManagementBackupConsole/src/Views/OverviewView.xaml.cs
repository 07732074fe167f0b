namespace Patch.Management.BackupConsole.Views;

using System.Windows.Controls;

/// <summary>The Backup module at a glance (<see cref="ViewModels.OverviewPageViewModel"/>).</summary>
public partial class OverviewView : UserControl
{
	public OverviewView() => InitializeComponent();
}
