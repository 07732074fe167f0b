namespace Patch.Management.BackupConsole.Views;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

/// <summary>The person's own backup page (<see cref="ViewModels.MyFilesPageViewModel"/>).</summary>
public partial class MyFilesView : UserControl
{
	public MyFilesView() => InitializeComponent();

	// The pause lengths open under the button.
	private void OpenPauseMenu(object sender, RoutedEventArgs e)
	{
		var menu = PauseButton.ContextMenu;
		menu.PlacementTarget = PauseButton;
		menu.Placement = PlacementMode.Bottom;
		menu.DataContext = DataContext;
		menu.IsOpen = true;
	}
}
