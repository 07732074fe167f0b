/*
 * Routes navigation requests by PageKey to the matching per-page navigation service. The current
 * page is read from the shared NavigationStore.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Guardian.Stores;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public sealed class PageNavigator : IPageNavigator
{
    private readonly NavigationStore _store;
    private readonly IReadOnlyDictionary<PageKey, INavigationService> _pages;

    public PageNavigator(
        NavigationStore store,
        IReadOnlyDictionary<PageKey, INavigationService> pages)
    {
        _store = store;
        _pages = pages;

        // The command accepts a PageKey, a PageLink, or a page name such as "tools", which is
        // parsed case-insensitively. Any other parameter, including null or an unknown name, does
        // nothing.
        NavigateCommand = new RelayCommand<object?>(parameter =>
        {
            switch (parameter)
            {
                case PageKey key:
                    Navigate(key);
                    break;
                
                case PageLink link:
                    Navigate(link.Page, link.Parameter);
                    break;

                case string s when Enum.TryParse<PageKey>(s, ignoreCase: true, out var name):
                    Navigate(name);
                    break;
            }
        });
    }
    
    public PageKey? CurrentPage => _store.CurrentPage;

    public ICommand NavigateCommand { get; }

    public void Navigate(PageKey page, object? parameter = null)
    {
        // A page with no registered service is ignored silently, with no exception.
        if (_pages.TryGetValue(page, out var nav))
            nav.Navigate(parameter);
    }
}
