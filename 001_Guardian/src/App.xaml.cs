using System.ComponentModel;
using System.Windows;
using Guardian.Clients.GuardianServerService;
using Guardian.Helpers;
using Guardian.Modals.Error.ViewModel;
using Guardian.Services;
using Guardian.Services.Interfaces;
using Guardian.Stores;
using Guardian.SystemTray;
using Guardian.Theme;
using Guardian.ViewModels;

namespace Guardian;

/// <summary>
/// Builds the console: settings and theme, the server client and its snapshot store, the services,
/// the pages, the shell and the tray. Closing the window hides it; the tray's "Close console" ends
/// the process.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settings = new ConsoleSettingsStore();
        Resources["TimeText"] = new TimeTextConverter(settings);
        ThemeManager.Follow(settings.Theme);
        StartWithWindows.Apply(settings.StartWithWindows);
        settings.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ConsoleSettingsStore.Theme))
                ThemeManager.Follow(settings.Theme);
            else if (args.PropertyName == nameof(ConsoleSettingsStore.StartWithWindows))
                StartWithWindows.Apply(settings.StartWithWindows);
        };

        var client = new ServerServiceClient();
        var snapshots = new SnapshotStore(client);
        LicenseTypeService.Instance.Connect(client, snapshots);
        snapshots.Start();

        var startup = new StartupService(client);
        var news = new NewsService(client);
        var tasks = new TasksService(client);
        var computers = new ComputersService(client, snapshots);
        var actions = new ComputerActionsService(client, computers);
        var detections = new DetectionsService(client, snapshots);
        var acknowledgements = new AcknowledgementsService(client, snapshots);
        var insight = new InsightService(client);
        var downloads = new DownloadService(client);
        var emailUpdates = new EmailUpdateService(client);
        var logs = new LogService(client);
        var tools = new ToolsService(client);
        var discovery = new NetworkDiscoveryService(client);
        var utm = new UtmService(client);
        var awareness = new AwarenessService(client);
        var dialog = new DialogService();
        var toast = new NotificationService();
        var mute = new NotificationMuteStore(settings);
        var store = new NavigationStore();

        // Filled below: the page factories need the navigator, and the navigator reads the map
        // only when it navigates.
        var pages = new Dictionary<PageKey, INavigationService>();
        var navigator = new PageNavigator(store, pages);
        var sidebar = new SidebarViewModel(navigator, news, snapshots, settings, store);
        var muteViewModel = new NotificationMuteViewModel(mute);

        pages[PageKey.Overview] = new NavigationService<OverviewViewModel>(store, PageKey.Overview,
            () => new OverviewViewModel(snapshots, settings, detections, actions, news, tasks, toast, navigator));
        pages[PageKey.Protection] = new NavigationService<ProtectionViewModel>(store, PageKey.Protection,
            () => new ProtectionViewModel(snapshots, actions, toast, settings, navigator));
        pages[PageKey.Updates] = new NavigationService<UpdatesViewModel>(store, PageKey.Updates,
            () => new UpdatesViewModel(downloads, snapshots, settings, toast, navigator));
        pages[PageKey.Detections] = new NavigationService<DetectionsViewModel>(store, PageKey.Detections,
            () => new DetectionsViewModel(detections, acknowledgements, actions, snapshots, insight, dialog, downloads, toast));
        pages[PageKey.Tasks] = new NavigationService<TasksViewModel>(store, PageKey.Tasks,
            () => new TasksViewModel(tasks, settings, toast));
        pages[PageKey.Computers] = new NavigationService<ComputersViewModel>(store, PageKey.Computers,
            () => new ComputersViewModel(computers, actions, snapshots, toast, navigator, settings));
        pages[PageKey.NetworkDiscovery] = new NavigationService<NetworkDiscoveryViewModel>(store, PageKey.NetworkDiscovery,
            () => new NetworkDiscoveryViewModel(discovery, snapshots, toast, settings, navigator));
        pages[PageKey.Firewall] = new NavigationService<FirewallViewModel>(store, PageKey.Firewall,
            () => new FirewallViewModel(utm, settings, toast));
        pages[PageKey.Awareness] = new NavigationService<AwarenessViewModel>(store, PageKey.Awareness,
            () => new AwarenessViewModel(awareness, toast));
        pages[PageKey.News] = new NavigationService<NewsViewModel>(store, PageKey.News,
            () => new NewsViewModel(news, sidebar, toast, settings));
        pages[PageKey.Tools] = new NavigationService<ToolsViewModel>(store, PageKey.Tools,
            () => new ToolsViewModel(snapshots, dialog, toast, settings, logs, emailUpdates, tools, computers, actions, discovery));
        pages[PageKey.About] = new NavigationService<AboutViewModel>(store, PageKey.About,
            () => new AboutViewModel(computers, snapshots, startup, toast, settings));
        pages[PageKey.Settings] = new NavigationService<SettingsViewModel>(store, PageKey.Settings,
            () => new SettingsViewModel(settings, muteViewModel));
        // The licence and activation details are on the About page.
        pages[PageKey.Licensing] = pages[PageKey.About];

        var header = new HeaderViewModel(startup, snapshots, muteViewModel);
        var errorModal = new ErrorModalViewModel(snapshots);
        var balloons = new BalloonService(navigator, tasks, actions, snapshots, mute, dialog);
        var main = new MainViewModel(store, balloons, startup, toast, errorModal, sidebar, header, dialog,
            navigator, settings, mute, snapshots, emailUpdates);

        var window = new MainWindow { DataContext = main };
        MainWindow = window;
        // Pages load only while the shell is on screen.
        window.IsVisibleChanged += (_, _) => store.IsShellVisible = window.IsVisible;
        window.SourceInitialized += (_, _) => ThemeManager.ApplyFrame(window);
        // Closing hides the console; the tray keeps the process and opens it again.
        window.Closing += (_, args) =>
        {
            args.Cancel = true;
            window.Hide();
        };

        ProductNaming.PublishProductName();
        navigator.Navigate(PageKey.Overview);
        window.Show();

        _ = main.RunFirstStartChecksAsync();
    }
}
