using CommunityToolkit.Mvvm.ComponentModel;

namespace Guardian.Models.Tools
{
    /// <summary>
    /// A computer that logs could be collected from, shown on the Tools page with its last collection and any request in
    /// flight.
    /// </summary>
    public sealed partial class LogCollectionRow : ObservableObject
    {
        /// <summary>
        /// Shown as a dash until a collection is recorded; the row is updated in place, so the view
        /// sees each change through property notifications.
        /// </summary>
        [ObservableProperty] private string _lastCollection = "—";
        [ObservableProperty] private string _sent = "—";
        [ObservableProperty] private bool _isRequested;
        [ObservableProperty] private bool _isSending;
        [ObservableProperty] private bool _isRequesting;
        [ObservableProperty] private string? _errorMessage;

        /// <summary>
        /// Id, hostname and whether this is the local computer stay fixed for the row's lifetime.
        /// </summary>
        public LogCollectionRow(string id, string hostname, bool isThisComputer)
        {
            Id = id;
            Hostname = hostname;
            IsThisComputer = isThisComputer;
        }

        public string Id { get; }
        public string Hostname { get; }
        public bool IsThisComputer { get; }
    }
}
