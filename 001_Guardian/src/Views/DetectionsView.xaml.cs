using System.Windows.Controls;

namespace Guardian.Views;

public partial class DetectionsView : UserControl
{
    public DetectionsView() => InitializeComponent();
}
