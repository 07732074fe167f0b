using System.Windows.Controls;

namespace Guardian.Views;

public partial class AwarenessView : UserControl
{
    public AwarenessView() => InitializeComponent();
}
