namespace Patch.Management.BackupConsole.Views;

using System.Windows.Controls;

/// <summary>The backup audit log (<see cref="ViewModels.AuditPageViewModel"/>).</summary>
public partial class AuditView : UserControl
{
	public AuditView() => InitializeComponent();
}
