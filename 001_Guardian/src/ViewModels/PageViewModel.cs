using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService;
using Guardian.Stores;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace Guardian.ViewModels;

/// <summary>Base for the navigation-driven pages. Loading is cooperatively cancelled on teardown,
/// a page loads only while it is displayed (a hidden page reloads when shown again) and at most
/// one load runs at a time, with a refresh requested while one is in flight queued rather than
/// overlapped. Exceptions are the expected transport failures only; logic bugs are left to surface.</summary>
public abstract partial class PageViewModel : ViewModelBase
{
  private readonly CancellationTokenSource _lifetime = new();

  /// <summary>True while a load is in flight.</summary>
  [ObservableProperty]
  public partial bool IsRefreshing { get; set; }

  /// <summary>When the last load completed; null until the first one does.</summary>
  [ObservableProperty]
  public partial DateTime? CheckedAt { get; set; }

  /// <summary>The transport failure shown as a notice; cleared by the next successful load.</summary>
  [ObservableProperty]
  public partial string? ErrorText { get; set; }

  protected PageViewModel()
  {
    RefreshCommand = new AsyncRelayCommand(RefreshFromUserAsync);
  }

  /// <summary>The Refresh button's command.</summary>
  public IAsyncRelayCommand RefreshCommand { get; }
  private bool _refreshPending;
  private bool _userRefreshPending;
  private bool _activationPending;
  private Func<Task>? _reloadWhenShown;

  /// <summary>Whether the current load was requested by the user; valid inside LoadAsync.</summary>
  protected bool IsUserRefresh { get; private set; }

  /// <summary>Cancelled when the page's shell closes; pass it to awaited service calls.</summary>
  protected CancellationToken Lifetime => _lifetime.Token;

  /// <summary>Whether the shell containing this page is visible.</summary>
  protected bool IsShellVisible => _shell?.IsShellVisible ?? true;
  private NavigationStore? _shell;

  /// <summary>Called each time the page is navigated to, with the query parameter (if any).</summary>
  public virtual void OnNavigatedTo(object? parameter)
  {
  }

  /// <summary>Called when the page becomes part of a visible shell; loads the page by default.</summary>
  public virtual Task ActivateAsync() => RefreshAsync();

  /// <summary>Connects the page to its shell. Call once when the page is created. A shell that
  /// is already visible activates once the dispatcher is idle; otherwise activation waits for
  /// visibility.</summary>
  internal void AttachToShell(NavigationStore shell)
  {
    // Attaching twice or after Dispose would subscribe a handler that Dispose never removes.
    if (_shell is not null || _lifetime.IsCancellationRequested)
    {
      return;
    }

    _shell = shell;
    shell.ShellVisibleChanged += OnShellVisibleChanged;
    if (shell.IsShellVisible)
    {
      ScheduleActivation();
    }
    else
    {
      _activationPending = true;
    }
  }

  private void ScheduleActivation()
  {
    // Cleared up front so a visibility change racing the queued callback does not schedule a
    // second activation.
    _activationPending = false;
    (Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher)
      .BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
      {
        // The page may be disposed before the idle callback runs; activation is skipped then.
        if (!_lifetime.IsCancellationRequested)
        {
          _ = ActivateAsync();
        }
      }));
  }

  private void OnShellVisibleChanged()
  {
    if (!IsShellVisible || _lifetime.IsCancellationRequested)
    {
      return;
    }
    // A shell that was hidden at attach time has never loaded, so a full activation replaces any
    // queued reload rather than running both.
    if (_activationPending)
    {
      _reloadWhenShown = null;
      ScheduleActivation();
      return;
    }

    // Cleared before invoking so the reload runs once per show, even if it queues another request.
    var reload = _reloadWhenShown;
    _reloadWhenShown = null;
    reload?.Invoke();
  }

  /// <summary>Reloads now while visible, otherwise once when its window is visible again.
  /// The most recent request replaces any reload already waiting.</summary>
  protected void ReloadWhenVisible(Func<Task>? reload = null)
  {
    reload ??= RefreshAsync;
    if (_lifetime.IsCancellationRequested)
    {
      return;
    }
    if (IsShellVisible)
    {
      _ = reload();
      return;
    }
    // Only the latest deferred reload is kept; an earlier one waiting here is dropped.
    _reloadWhenShown = reload;
  }

  /// <summary>Loads like RefreshAsync but marks the load as user driven, so handlers can tell
  /// user intent (the Refresh button) apart from background reloads.</summary>
  protected Task RefreshFromUserAsync()
  {
    _userRefreshPending = true;
    return RefreshAsync();
  }

  /// <summary>Loads the page's data. When a load is already in flight, a refresh is queued and
  /// performed once the current load settles, so a change recorded while it ran, or a Refresh
  /// pressed during it, is always reflected.</summary>
  public async Task RefreshAsync()
  {
    if (_lifetime.IsCancellationRequested)
    {
      return;
    }
    // No lock is taken: this check and the set below assume calls arrive on the dispatcher thread,
    // where nothing interleaves between them.
    if (IsRefreshing)
    {
      _refreshPending = true;
      return;
    }

    IsRefreshing = true;
    try
    {
      while (true)
      {
        // Cleared before each pass so only a request arriving during this LoadOnceAsync triggers
        // another pass; a request that arrived earlier is served by this very pass.
        _refreshPending = false;
        // The user flag is consumed per pass, so a Refresh pressed mid-load marks only the
        // follow-up pass as user driven.
        IsUserRefresh = _userRefreshPending;
        _userRefreshPending = false;
        await LoadOnceAsync();
        // Re-checked after the await because RefreshAsync calls made during the load only set
        // _refreshPending; several such calls collapse into one extra pass.
        if (!_refreshPending || _lifetime.IsCancellationRequested)
        {
          break;
        }
      }
    }
    finally
    {
      // Reset in finally so an unexpected exception from LoadAsync does not leave the page stuck
      // refreshing, which would queue every later request forever.
      IsRefreshing = false;
      IsUserRefresh = false;
    }
  }

  private async Task LoadOnceAsync()
  {
    try
    {
      await LoadAsync(Lifetime);
      // Set only on success; a reported transport failure keeps the previous CheckedAt.
      CheckedAt = DateTime.UtcNow;
      ErrorText = null;
    }
    catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
    {
      // Teardown mid-load.
    }
    // Transport failures only.
    catch (Exception ex) when (ex is ServerUnreachableException or HttpRequestException
      or JsonException or TaskCanceledException or IOException)
    {
      // A canceled HttpClient request is indistinguishable from a service timeout, so it is
      // reported rather than rethrown; cancellations we scheduled ourselves are the
      // OperationCanceledException caught above.
      ErrorText = ex is ServerUnreachableException unreachable ? unreachable.Message
        : "The server service did not answer. Try again, or run the connection test in Tools.";
    }
  }

  /// <summary>Loads the page's data, honoring the cancellation token (pass it to awaited service
  /// calls).</summary>
  protected virtual Task LoadAsync(CancellationToken cancellationToken) => Task.CompletedTask;

  public override void Dispose()
  {
    // Cancelled first so an in-flight load ends its loop and queued activations or reloads do
    // nothing.
    _lifetime.Cancel();
    if (_shell is not null)
    {
      _shell.ShellVisibleChanged -= OnShellVisibleChanged;
    }
    _reloadWhenShown = null;
    base.Dispose();
  }
}
