namespace Patch.Management.BackupConsole.Views;

using System.Windows.Controls;

/// <summary>The Explorer of the My files and Device pages (<see cref="ViewModels.ExplorerViewModel"/>).</summary>
public partial class ExplorerView : UserControl
{
	public ExplorerView() => InitializeComponent();
}
