/*
 * Moves the shell to one fixed page. Each call builds a fresh view model from the factory, hands
 * it the navigation parameter, makes it the store's current page, and then attaches it to the
 * shell. Timing marks are recorded only when PerfTrace is enabled.
 */
using Guardian.Helpers;
using Guardian.Services.Interfaces;
using Guardian.Stores;
using Guardian.ViewModels;

namespace Guardian.Services;

public class NavigationService<TViewModel> : INavigationService
    where TViewModel : ViewModelBase
{
    private readonly NavigationStore _navigationStore;
    private readonly PageKey _page;
    private readonly Func<TViewModel> _createViewModel;

    public NavigationService(
        NavigationStore navigationStore,
        PageKey page,
        Func<TViewModel> createViewModel)
    {
        _navigationStore = navigationStore;
        _page = page;
        _createViewModel = createViewModel;
    }

    public void Navigate(object? parameter = null)
    {
        if (PerfTrace.Enabled) PerfTrace.Mark("nav-start", _page.ToString());
        var viewModel = _createViewModel();
        (viewModel as PageViewModel)?.OnNavigatedTo(parameter);
        _navigationStore.SetPage(_page, viewModel);
        // SetPage only changes data, so mark where the swap was handed
        // to the renderer.
        if (PerfTrace.Enabled)
        {
            var page = _page.ToString();
            // Queued at ContextIdle on the current thread's dispatcher, so the mark runs only
            // after higher-priority work, including rendering, has been processed.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ContextIdle,
                () => PerfTrace.Mark("nav-rendered", page));
        }

        // Attaching runs after SetPage, so the page is already the store's current page when it
        // attaches.
        if (viewModel is PageViewModel pageViewModel)
            pageViewModel.AttachToShell(_navigationStore);
    }
}
