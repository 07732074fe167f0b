namespace Guardian.Models.Tools
{
    /// <summary>
    /// A single check moves from NotRun through Waiting and Running to an outcome.
    /// </summary>
    public enum DiagnosticState
    {
        NotRun,
        Waiting,
        Running,
        /// <summary>
        /// Ok, Warn and Err are outcomes that mirror the UiStatus scale.
        /// </summary>
        Ok,
        Warn,
        Err,
        /// <summary>
        /// Skipped is an end state that carries no outcome.
        /// </summary>
        Skipped,
    }
}

namespace Guardian.Services
{
    public enum PageKey
    {
        /// <summary>
        /// Members keep their order, so no value may move.
        /// </summary>
        Overview,
        Protection,
        Updates,
        Detections,
        Tasks,
        Computers,
        NetworkDiscovery,
        Firewall,
        Awareness,
        News,
        Tools,
        About,
        // The settings gear's page - last so none of the others' values move
        Settings,

        /// <summary>
        /// The licence and activation details; the About page shows them.
        /// </summary>
        Licensing
    }

    public enum ToolsTab
    {
        Diagnostics,
        Logs,
        SetUp
    }

    public interface INavigationService
    {
        void Navigate(object parameter = null);
    }
}

namespace Guardian.ViewModels
{
    /// <summary>
    /// Loading is the default value, shown before any answer arrives.
    /// </summary>
    public enum FirewallState
    {
        Loading,
        NotSubscribed,
        NoData,
        Ready,
    }
}

namespace Guardian.SystemTray
{
    /// <summary>
    /// Which icon a balloon carries
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Starts at one, so a default of zero matches no icon.
        /// </summary>
        Information = 1,
        Error = 2,
        Warning = 3,

        /// <summary>
        /// The same icon as Information.
        /// </summary>
        Info = Information,
    }
}
