/*
 * Holds the page currently shown and whether the shell is visible, and raises a separate event
 * when either changes.
 */
using Guardian.ViewModels;
using Guardian.Services;

namespace Guardian.Stores;

public class NavigationStore
{
    private ViewModelBase? _currentViewModel;
    private bool _isShellVisible;
    public event Action? CurrentViewModelChanged;
    public ViewModelBase? CurrentViewModel => _currentViewModel;
    public PageKey? CurrentPage { get; private set; }

    public void SetPage(PageKey page, ViewModelBase viewModel)
    {
        // Disposes the outgoing view model before storing the new one. CurrentViewModelChanged is
        // raised on every call, even when the same page key is set again.
        _currentViewModel?.Dispose();
        _currentViewModel = viewModel;
        CurrentPage = page;
        CurrentViewModelChanged?.Invoke();
    }

    public event Action? ShellVisibleChanged;

    public bool IsShellVisible
    {
        get => _isShellVisible;
        set
        {
            // Returns early on an equal value, so ShellVisibleChanged fires only on an actual
            // change.
            if (_isShellVisible == value) return;
            _isShellVisible = value;
            ShellVisibleChanged?.Invoke();
        }
    }
}
