using System.Windows.Controls;

namespace Guardian.Views;

public partial class UpdatesView : UserControl
{
    public UpdatesView() => InitializeComponent();
}
