using System.Windows.Controls;

namespace Guardian.Views;

public partial class TasksView : UserControl
{
    public TasksView() => InitializeComponent();
}
