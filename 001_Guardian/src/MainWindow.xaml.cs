using System.Windows;
using System.Windows.Input;
using Guardian.ViewModels;

namespace Guardian;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// <summary>DialogCommands.Close, fired from a dialog or the host's close button.</summary>
    private void OnDialogClose(object sender, ExecutedRoutedEventArgs e) =>
        (DataContext as MainViewModel)?.Dialog.Close();
}
