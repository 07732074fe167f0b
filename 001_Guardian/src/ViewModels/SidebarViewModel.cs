/*
 * Builds the navigation sidebar and keeps it in step with the rest of the app. A user's pick in
 * either list calls the navigator. When the navigation store changes page, `SyncSelection` moves
 * the highlight to match, and `_syncingSelection` stops that programmatic change from navigating
 * again. The license type decides which top items are shown; license changes are moved onto the UI
 * dispatcher before the menu is rebuilt. The network item's badge shows unknown devices from the
 * snapshot store, and the news item's badge shows the unread count from the news service.
 * `Dispose` removes all three subscriptions.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Tools;
using Guardian.Helpers;
using Guardian.Services;
using Guardian.Services.Interfaces;
using Guardian.Stores;
using Guardian.Stores.Interfaces;

namespace Guardian.ViewModels
{
    public sealed partial class SidebarViewModel : ViewModelBase
    {
        private readonly IPageNavigator _navigator;
        private readonly INewsService _newsService;
        private readonly ISnapshotStore _snapshots;
        private readonly IConsoleSettingsStore _settings;
        private readonly NavigationStore _navigationStore;

        /// <summary>
        /// Rebuilt by `UpdateMenu` from `_allTop`, whereas `BottomItems` is set once and never
        /// filtered.
        /// </summary>
        public ObservableCollection<NavItemViewModel> TopItems { get; } = new();
        /// <summary>
        /// Held separately so their badges can be set directly; the same instances also sit in
        /// `_allTop`.
        /// </summary>
        private readonly NavItemViewModel _network;
        private readonly NavItemViewModel _news;
        private readonly NavItemViewModel[] _allTop;
        public ObservableCollection<NavItemViewModel> BottomItems { get; }

        /// <summary>
        /// True while the selection or `TopItems` is being changed by code, so the selection
        /// setters skip `Navigate`.
        /// </summary>
        private bool _syncingSelection;

        public SidebarViewModel(
            IPageNavigator navigator,
            INewsService newsService,
            ISnapshotStore snapshots,
            IConsoleSettingsStore settings,
            NavigationStore navigationStore)
        {
            _navigator = navigator;
            _newsService = newsService;
            _snapshots = snapshots;
            _settings = settings;
            _navigationStore = navigationStore;

            _network = new(PageKey.NetworkDiscovery, "Network discovery", "\ue968");
            _news = new(PageKey.News, "Security news", "\ue7c3");

            _allTop = new NavItemViewModel[]
            {
                new(PageKey.Overview, "Overview", "\ue80F"),
                new(PageKey.Protection, "Protection", "\uea18"),
                new(PageKey.Updates, "Updates", "\ue896"),
                new(PageKey.Detections, "Detections", "\uebe8"),
                new(PageKey.Tasks, "Tasks", "\ue8fd"),
                new(PageKey.Computers, "Computers on board", "\ue7f8"),
                _network,
                new(PageKey.Firewall, "Firewall", "\ue72e"),
                new(PageKey.Awareness, "Awareness", "\ue7be"),
                _news,
            };
            BottomItems = new()
            {
                new(PageKey.Tools, "Tools", "\ue90f"),
                new(PageKey.About, "About", "\ue946"),
                new(PageKey.Settings, "Console settings", "\ue713"),
            };
            _navigationStore.CurrentViewModelChanged += SyncSelection;

            _snapshots.Changed += OnSnapshotChanged;
            // The static instance keeps this handler until `Dispose` removes it.
            LicenseTypeService.Instance.PropertyChanged += LicenseService_PropertyChanged;

            // `UpdateMenu` already ends with `SyncSelection`, so the later call simply repeats it.
            UpdateMenu(LicenseTypeService.Instance.LicenseType);

            SyncSelection();
        }

        public bool IsCollapsed
        {
            get => _settings.NavCollapsed;
            set
            {
                // Skips the store write and the change notification when the value is unchanged.
                if (_settings.NavCollapsed == value) return;
                _settings.NavCollapsed = value;
                OnPropertyChanged(nameof(IsCollapsed));
            }
        }

        [RelayCommand]
        private void ToggleCollapsed()
        {
            IsCollapsed = !IsCollapsed;
        }

        private NavItemViewModel? _selectedTop;
        private NavItemViewModel? _selectedBottom;

        public NavItemViewModel? SelectedTop
        {
            get => _selectedTop;
            set
            {
                if (ReferenceEquals(_selectedTop, value)) return;
                _selectedTop = value;
                OnPropertyChanged(nameof(SelectedTop));
                // A null selection clears the highlight without navigating, as does any set made
                // while `_syncingSelection` is true.
                if (value is not null && !_syncingSelection)
                    _navigator.Navigate(value.Page);
            }
        }

        public NavItemViewModel? SelectedBottom
        {
            get => _selectedBottom;
            set
            {
                if (ReferenceEquals(_selectedBottom, value)) return;
                _selectedBottom = value;
                OnPropertyChanged(nameof(SelectedBottom));
                if (value is not null && !_syncingSelection)
                    _navigator.Navigate(value.Page);
            }
        }

        private void SyncSelection()
        {
            var page = _navigationStore.CurrentPage;

            _syncingSelection = true;
            try
            {
                // A page is looked up in both lists, and the list that lacks it gets null. For the
                // Settings page, `SelectedTop` becomes null and `SelectedBottom` becomes the
                // settings item. For Firewall under an Entry license, both lists lack it, so both
                // become null.
                SelectedTop = TopItems.FirstOrDefault(i => i.Page == page);
                SelectedBottom = BottomItems.FirstOrDefault(i => i.Page == page);
            }
            finally
            {
                _syncingSelection = false;
            }
        }

        private void OnSnapshotChanged(object? sender, EventArgs e)
        {
            UpdateNetworkBadge();
        }

        private void UpdateNetworkBadge()
        {
            bool isEntry = LicenseTypeService.Instance.LicenseType == LicenseTypeEnum.Entry;

            // Under an Entry license the badge is 0. Otherwise it is the unknown-device count, or
            // 0 when there is no snapshot yet.
            _network.Badge = isEntry ? 0 : (_snapshots.Current?.UnknownDevices ?? 0);
        }

        private void UpdateMenu(LicenseTypeEnum? licenseType)
        {
            bool isEntry = licenseType == LicenseTypeEnum.Entry;

            // An Entry license hides Firewall, NetworkDiscovery, Awareness and News, leaving 6
            // items. A null or any other license keeps all 10.
            var visible = _allTop.Where(item => item.Page switch
            {
                PageKey.Firewall => !isEntry,
                PageKey.NetworkDiscovery => !isEntry,
                PageKey.Awareness => !isEntry,
                PageKey.News => !isEntry,
                _ => true
            }).ToList();

            // Any selection pushed back through the setters while the list is cleared and refilled
            // will not trigger navigation.
            _syncingSelection = true;
            try
            {
                TopItems.Clear();
                foreach (var item in visible)
                    TopItems.Add(item);
            }
            finally
            {
                _syncingSelection = false;
            }

            SyncSelection();

            UpdateNetworkBadge();

            // A null license shows the full menu but loads no news count; its badge is zeroed
            // instead.
            if (licenseType is not null && !isEntry)
            {
                // Not awaited, so the badge is set whenever the request finishes.
                LoadUnreadNews();
            }
            else
            {
                _news.Badge = 0;
            }
        }

        private void LicenseService_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(LicenseTypeService.LicenseType)) return;

            // The event may arrive on any thread, and `UpdateMenu` changes a bound collection, so
            // it runs through the application dispatcher.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                UpdateMenu(LicenseTypeService.Instance.LicenseType);
            });
        }

        public async Task LoadUnreadNews()
        {
            try
            {
                // Server-unreachable, HTTP and JSON failures reset the badge to 0. Any other
                // exception surfaces through the returned task.
                _news.Badge = await _newsService.GetUnreadNewsCount();
            }
            catch (Exception ex) when (ex is ServerUnreachableException
                                       or HttpRequestException
                                       or JsonException)
            {
                _news.Badge = 0;
            }
        }

        public override void Dispose()
        {
            _navigationStore.CurrentViewModelChanged -= SyncSelection;
            _snapshots.Changed -= OnSnapshotChanged;
            LicenseTypeService.Instance.PropertyChanged -= LicenseService_PropertyChanged;

            base.Dispose();
        }
    }
}
