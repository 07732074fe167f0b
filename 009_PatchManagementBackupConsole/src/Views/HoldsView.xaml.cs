namespace Patch.Management.BackupConsole.Views;

using System.Windows.Controls;

/// <summary>The held deletions (<see cref="ViewModels.HoldsPageViewModel"/>).</summary>
public partial class HoldsView : UserControl
{
	public HoldsView() => InitializeComponent();
}
