using System.ComponentModel;

namespace Guardian.Services.Interfaces
{
    /// <summary>
    /// The one dialog on screen at a time.
    /// </summary>
    public interface IDialogService : INotifyPropertyChanged
    {
        object Content { get; }

        bool IsOpen { get; }

        /// <summary>
        /// Completes with whatever is passed to Close.
        /// </summary>
        Task<object> ShowAsync(object content);

        /// <summary>
        /// A null result is what the caller gets back when the dialog closes with none.
        /// </summary>
        void Close(object result = null);
    }
}
