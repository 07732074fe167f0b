using CommunityToolkit.Mvvm.ComponentModel;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

/// <summary>
/// One dialog layer shared by the whole shell. Asking while one is already
/// open closes the earlier request with no result, so at most one dialog is
/// ever awaited.
/// </summary>
public sealed partial class DialogService : ObservableObject, IDialogService
{
    private TaskCompletionSource<object?>? _pending;

    [ObservableProperty]
    private object? _content;

    [ObservableProperty]
    private bool _isOpen;

    /// <summary>
    /// The earlier request is closed first, so its awaiter gets null before the new dialog is
    /// shown.
    /// </summary>
    public Task<object?> ShowAsync(object content)
    {
        Close();

        // Continuations run asynchronously, so the code awaiting the dialog does not resume inside
        // Close while the dialog state is still being reset.
        _pending = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Content = content;
        IsOpen = true;

        return _pending.Task;
    }

    public void Close(object? result = null)
    {
        // The request is taken and cleared before its result is set, so a continuation that opens
        // a new dialog cannot be cleared by this Close afterwards.
        var pending = _pending;

        _pending = null;
        IsOpen = false;
        Content = null;

        pending?.TrySetResult(result);
    }
}
