using System.ComponentModel;

namespace Guardian.Services.Interfaces
{
    /// <summary>
    /// A transient notice the chrome renders atop the page rather than raising a modal window.
    /// </summary>
    public interface INotificationService : INotifyPropertyChanged
    {
        string Message { get; }

        bool IsVisible { get; }

        /// <summary>
        /// Shows the message without blocking, unlike a modal dialog.
        /// </summary>
        void Show(string message);

        /// <summary>
        /// Tells the outcome of an action the sender started, or a piece of information from it.
        /// Both show the message like Show.
        /// </summary>
        void Act(object sender, string message) => Show(message);

        void Info(object sender, string message) => Show(message);
    }
}
