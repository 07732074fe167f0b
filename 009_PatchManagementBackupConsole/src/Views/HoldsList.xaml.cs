namespace Patch.Management.BackupConsole.Views;

using System.Windows.Controls;

/// <summary>The held deletions of the Holds and Device pages.</summary>
public partial class HoldsList : UserControl
{
	public HoldsList() => InitializeComponent();
}
