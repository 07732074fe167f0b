using System.Windows.Controls;

namespace Guardian.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
