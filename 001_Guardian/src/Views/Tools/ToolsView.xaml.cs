using System.Windows.Controls;

namespace Guardian.Views.Tools;

public partial class ToolsView : UserControl
{
    public ToolsView() => InitializeComponent();
}
