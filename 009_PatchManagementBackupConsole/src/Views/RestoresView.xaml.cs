namespace Patch.Management.BackupConsole.Views;

using System.Windows.Controls;

/// <summary>The restores page (<see cref="ViewModels.RestoresPageViewModel"/>) with the person's own restores of the shell.</summary>
public partial class RestoresView : UserControl
{
	public RestoresView() => InitializeComponent();
}
