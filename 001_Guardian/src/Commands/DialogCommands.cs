using System.Windows.Input;

namespace Guardian.Commands
{
    /// <summary>
    /// Window-level routed commands for dialogs.
    /// </summary>
    public static class DialogCommands
    {
        /// <summary>
        /// Closes the dialog the command fires in.
        /// </summary>
        public static readonly RoutedCommand Close = new("Close", typeof(DialogCommands));
    }
}
