/*
 * Fetches news advisories from the news service, turns them into display rows and, once any are
 * shown, marks them read on the server and refreshes the sidebar's unread count. The Sync command
 * sets a one-shot flag and starts a refresh. The next LoadAsync consumes that flag, so only that
 * load asks the server to sync first. IsLoading and IsEmpty are derived from HasLoaded, Items and
 * ErrorText, and the OnPropertyChanged override re-raises them when ErrorText changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService;
using Guardian.Models.News;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;

namespace Guardian.ViewModels;

public sealed partial class NewsViewModel : PageViewModel
{
    private readonly INewsService _news;
    private readonly SidebarViewModel _sidebar;
    private readonly INotificationService _toast;
    private readonly IConsoleSettingsStore _settings;
    /// <summary>
    /// Set by SyncAsync and consumed by the next LoadAsync.
    /// </summary>
    private bool _syncRequested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoading))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _hasLoaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private List<NewsRow> _items = [];

    public string Subtitle { get; } = "Advisories from the PELRAVIA security team.";

    public NewsViewModel(
        INewsService news,
        SidebarViewModel sidebar,
        INotificationService toast,
        IConsoleSettingsStore settings)
    {
        _news = news;
        _sidebar = sidebar;
        _toast = toast;
        _settings = settings;
    }

    public bool IsLoading => !HasLoaded && ErrorText is null;

    /// <summary>Nothing to show: the server has no news at all.</summary>
    public bool IsEmpty => HasLoaded && Items.Count == 0 && ErrorText is null;

    /// <summary>
    /// The reload is only requested through ReloadWhenVisible, not awaited, so the returned task is
    /// already complete.
    /// </summary>
    public Task RefreshNews()
    {
        ReloadWhenVisible();

        return Task.CompletedTask;
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // The flag is cleared before any await, so a failed sync load does not make later plain
        // reloads sync again.
        var sync = _syncRequested;
        _syncRequested = false;

        List<NewsItem> news;

        if (sync)
        {
            try
            {
                news = await _news.GetNewsAsync(sync: true, ct);
            }
            catch (HttpRequestException)
            {
                // A failed sync falls back to the plain fetch. If that fetch also fails, its
                // exception propagates.
                _toast.Show("Sync did not work. The list shows the news that the server has.");

                news = await _news.GetNewsAsync(sync: false, ct);
            }
        }
        else
        {
            news = await _news.GetNewsAsync(sync: false, ct);
        }

        Items = NewsRow.Build(news, DateTime.UtcNow, _settings.TimeDisplay);
        HasLoaded = true;

        // Read state is only sent when rows were actually shown.
        if (Items.Count > 0)
        {
            await MarkAsReadAsync(ct);
        }
    }

    private async Task MarkAsReadAsync(CancellationToken ct)
    {
        try
        {
            await _news.MarkNewsAsReadAsync(ct);
        }
        catch (Exception ex) when (
            ex is ServerUnreachableException
            or HttpRequestException
            || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Mark-read failures are swallowed and the sidebar refresh is skipped. A cancellation
            // requested through ct does not match the filter, so it still propagates.
            return;
        }

        await _sidebar.LoadUnreadNews();
    }

    [RelayCommand(CanExecute = nameof(CanSync))]
    private Task SyncAsync()
    {
        _syncRequested = true;

        return RefreshAsync();
    }

    /// <summary>
    /// While a refresh runs, Sync is disabled. The IsRefreshing case below re-evaluates this.
    /// </summary>
    private bool CanSync() => !IsRefreshing;

    [RelayCommand]
    private void OpenLink(NewsRow? row)
    {
        var link = row?.Link;

        if (link is null)
        {
            return;
        }

        try
        {
            // UseShellExecute hands the URI to the system's default handler instead of treating it
            // as an executable.
            Process.Start(new ProcessStartInfo(link.AbsoluteUri)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _toast.Show("Windows could not open the link. Open " + link.AbsoluteUri + " in a browser.");
        }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        switch (e.PropertyName)
        {
            // ErrorText is not declared here, so its dependent properties must be raised by hand.
            case nameof(ErrorText):
                OnPropertyChanged(nameof(IsLoading));
                OnPropertyChanged(nameof(IsEmpty));
                break;
            case nameof(IsRefreshing):
                SyncCommand.NotifyCanExecuteChanged();
                break;
        }
    }
}
