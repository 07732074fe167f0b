using System.Windows.Controls;

namespace Guardian.Modals.EmailUpdates;

public partial class EmailUpdatesModal : UserControl
{
    public EmailUpdatesModal() => InitializeComponent();
}
