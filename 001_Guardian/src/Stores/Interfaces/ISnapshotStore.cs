using Guardian.Clients.GuardianServerService.Models.Gui;
using System.ComponentModel;

namespace Guardian.Stores.Interfaces
{
    /// <summary>
    /// The single place the GUI asks the server how the client is.
    /// </summary>
    public interface ISnapshotStore : INotifyPropertyChanged
    {
        GuiSnapshot Current { get; }

        DateTime? CheckedAtUtc { get; }

        /// <summary>
        /// IsLive tracks the event stream, while IsReachable tracks whether the server answers.
        /// </summary>
        bool IsLive { get; }

        bool IsReachable { get; }

        bool ServerNeedsUpdate { get; }

        string LastError { get; }

        /// <summary>
        /// Raised whenever any of the state above changes.
        /// </summary>
        event EventHandler Changed;

        /// <summary>
        /// Begins the ongoing updates, and RefreshAsync asks for the state once.
        /// </summary>
        void Start();

        Task RefreshAsync(CancellationToken cancellationToken = default);
    }
}
