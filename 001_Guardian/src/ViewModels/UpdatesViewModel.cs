/*
 * Drives an updates page that shows the installed and newest engine, the configured update method
 * and email-update status, and lets the user start a download and watch it run. Data comes from
 * the snapshot store (read at construction and pushed through its Changed event), from the
 * download service during LoadAsync, and from the settings store's time display. Each source feeds
 * Apply* methods or UpdateActionNote, which set the observable properties. Update now starts a
 * download, then WatchDownloadAsync polls its state until it finishes, stalls or turns out to need
 * large-download approval. The _watching flag lets only one poll loop run at a time, shared by the
 * button path and the background watch that LoadAsync starts when it finds a download already in
 * progress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Components;
using Guardian.Helpers;
using Guardian.Models.Settings;
using Guardian.Models.Updates;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;
using System.Threading;
using Downloads = Guardian.Clients.GuardianServerService.Downloads;

namespace Guardian.ViewModels;

public sealed partial class UpdatesViewModel : PageViewModel
{
    /// <summary>
    /// Compared against rounded megabytes, so 19.6 MB rounds to 20 and already counts as large.
    /// </summary>
    private const double LargeDownloadMb = 20;

    private static readonly TimeSpan ProgressPoll = TimeSpan.FromSeconds(2);
    /// <summary>
    /// How long a download started here may stay inactive before the watch loop gives up on it.
    /// </summary>
    private static readonly TimeSpan StartGrace = TimeSpan.FromSeconds(20);
    /// <summary>
    /// How long progress may stay unchanged before the watch loop stops and records it in _stalled.
    /// </summary>
    private static readonly TimeSpan StallLimit = TimeSpan.FromMinutes(3);

    private readonly IDownloadService _downloads;
    private readonly ISnapshotStore _snapshots;
    private readonly IConsoleSettingsStore _settings;
    private readonly INotificationService _toast;

    /// <summary>
    /// Null until LoadEmailAsync returns; ApplyEmail shows "Not known yet" while it is null.
    /// </summary>
    private UpdateEmailView? _email;
    /// <summary>
    /// Null when the snapshot's method is missing or unrecognised, which makes MethodNeedsSetUp
    /// true.
    /// </summary>
    private UpdateSettings? _method;
    /// <summary>
    /// Size of the pending weekly package used in ActionNote text; set to 0 for any other method.
    /// </summary>
    private long _largeDownloadBytes;
    /// <summary>
    /// True while a WatchDownloadAsync loop runs; a second call returns at once instead of starting
    /// another loop.
    /// </summary>
    private bool _watching;
    /// <summary>
    /// Progress (bytes, files) at which a watch last gave up as stalled, so later loads don't start
    /// another watch while the server still reports exactly that progress.
    /// </summary>
    private (long, long)? _stalled;

    [ObservableProperty]
    public partial string InstalledValue { get; set; } = "—";
    [ObservableProperty]
    public partial string InstalledSub { get; set; } = "Not known yet";
    [ObservableProperty]
    public partial UiStatus InstalledStatus { get; set; }

    [ObservableProperty]
    public partial string LatestValue { get; set; } = "—";
    [ObservableProperty]
    public partial string LatestSub { get; set; } = "Not known yet";
    [ObservableProperty]
    public partial UiStatus LatestStatus { get; set; }

    [ObservableProperty]
    public partial string MethodValue { get; set; } = "—";
    [ObservableProperty]
    public partial string MethodSub { get; set; } = "Not known yet";
    [ObservableProperty]
    public partial UiStatus MethodStatus { get; set; }
    [ObservableProperty]
    public partial bool MethodNeedsSetUp { get; set; }

    [ObservableProperty]
    public partial string? ActionNote { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand))]
    public partial bool IsDownloading { get; set; }
    [ObservableProperty]
    public partial string? DownloadText { get; set; }
    [ObservableProperty]
    public partial double DownloadPercent { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand))]
    [NotifyPropertyChangedFor(nameof(ShowAllowLargeDownload))]
    public partial bool LargeDownloadWaiting { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand))]
    [NotifyPropertyChangedFor(nameof(ShowAllowLargeDownload))]
    public partial bool AllowLargeOnce { get; set; }

    [ObservableProperty]
    public partial bool EmailInUse { get; set; }
    [ObservableProperty]
    public partial string EmailUseText { get; set; } = "Not in use";
    [ObservableProperty]
    public partial bool ShowMailboxCheck { get; set; } = true;
    [ObservableProperty]
    public partial string MailboxCheckText { get; set; } = "Not known yet";
    [ObservableProperty]
    public partial string SmtpText { get; set; } = "Not known yet";

    [ObservableProperty]
    public partial string? ShownError { get; set; }

    /// <summary>
    /// Subscribes before applying the current snapshot so no change is missed; Dispose removes both
    /// handlers.
    /// </summary>
    public UpdatesViewModel(
        IDownloadService downloads,
        ISnapshotStore snapshots,
        IConsoleSettingsStore settings,
        INotificationService toast,
        IPageNavigator navigator)
    {
        _downloads = downloads;
        _snapshots = snapshots;
        _settings = settings;
        _toast = toast;
        Navigator = navigator;

        _snapshots.Changed += OnSnapshotChanged;
        _settings.PropertyChanged += OnSettingChanged;

        ApplySnapshot(_snapshots.Current);
        CheckedAt = _snapshots.CheckedAtUtc;
    }

    public IPageNavigator Navigator { get; }

    public bool ShowAllowLargeDownload => LargeDownloadWaiting && !AllowLargeOnce;

    /// <summary>
    /// The four loads run concurrently and each sets its own properties, so their completion order
    /// does not matter.
    /// </summary>
    protected override Task LoadAsync(CancellationToken ct)
        => Task.WhenAll(
            _snapshots.RefreshAsync(ct),
            LoadEmailAsync(ct),
            LoadDownloadStateAsync(ct),
            LoadUpdateViewAsync(ct));

    private async Task LoadEmailAsync(CancellationToken ct)
    {
        _email = await _downloads.GetEmailUpdateViewAsync(ct);
        ApplyEmail();
    }

    private async Task LoadDownloadStateAsync(CancellationToken ct)
    {
        if (_watching)
        {
            return;
        }

        var state = await _downloads.GetDownloadStateAsync(ct);
        // A background watch starts only for an active download with at least one file done, and
        // not while progress still equals the recorded stall.
        if (IsActive(state) && state!.AlreadyDownloadedFiles > 0 && _stalled != (state.AlreadyDownloadedSize, state.AlreadyDownloadedFiles))
        {
            _ = WatchInBackgroundAsync();
        }
    }

    private async Task LoadUpdateViewAsync(CancellationToken ct)
    {
        var view = await _downloads.GetUpdateViewAsync(ct);
        // Only the weekly method can need approval; e.g. 25,000,000 bytes is about 23.84 MB, which
        // rounds to 24 and is at least 20, so the download waits.
        _largeDownloadBytes = view?.UpdateType == UpdateSettings.Weekly ? view.TotalDownloadSize.GetValueOrDefault() : 0;
        LargeDownloadWaiting = Math.Round(ToMegabytes(_largeDownloadBytes)) >= LargeDownloadMb;
        if (!LargeDownloadWaiting)
        {
            // Drops the approval once no large package is pending, so a later large package needs
            // fresh approval.
            AllowLargeOnce = false;
        }

        UpdateActionNote();
    }

    partial void OnAllowLargeOnceChanged(bool value) => UpdateActionNote();

    private bool CanUpdateNow() => !IsDownloading && (!LargeDownloadWaiting || AllowLargeOnce);

    [RelayCommand(CanExecute = nameof(CanUpdateNow))]
    private async Task UpdateNowAsync()
    {
        // The command's CanExecute already blocks this case; the check keeps a direct call from
        // skipping approval as well.
        if (LargeDownloadWaiting && !AllowLargeOnce)
        {
            return;
        }

        // Captured before the awaits, so a later change to AllowLargeOnce cannot alter this run.
        var largeAllowed = AllowLargeOnce;
        DownloadText = "Asking to download…";
        IsDownloading = true;

        try
        {
            // The bool from StartUpdateAsync becomes startedHere, which selects the start-grace
            // and large-size rules in the loop.
            await WatchDownloadAsync(startedHere: await _downloads.StartUpdateAsync(largeAllowed, default), allowedLarge: largeAllowed, default);
            RefreshAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            IsDownloading = false;
            DownloadText = null;
            _toast.Show(ex.Message);
        }
    }

    [RelayCommand]
    private void AllowLargeDownload() => AllowLargeOnce = true;

    /// <summary>
    /// startedHere is false, so the loop ends as soon as the download is not active and never
    /// applies the large-size check.
    /// </summary>
    private async Task WatchInBackgroundAsync() => await WatchDownloadAsync(false, false, default);

    private async Task WatchDownloadAsync(bool startedHere, bool allowedLarge, CancellationToken ct)
    {
        if (_watching)
        {
            return;
        }

        _watching = true;
        var seen_active = false;
        try
        {
            var started = DateTime.UtcNow;
            var last_change = started;
            // (-1, -1) never equals real progress, so the first active poll always counts as a
            // change and starts the stall clock.
            var last = (-1L, -1L);

            for (;;)
            {
                var state = await _downloads.GetDownloadStateAsync(ct);
                var now = DateTime.UtcNow;
                if (IsActive(state))
                {
                    // A download started here without approval, under the weekly method, with no
                    // file done and a rounded size of at least 20 MB, is left waiting: the loop
                    // stops and the user must allow it and press Update now again.
                    if (startedHere && !allowedLarge
                        && _method == UpdateSettings.Weekly
                        && state!.AlreadyDownloadedFiles == 0
                        && Math.Round(ToMegabytes(state.TotalDownloadSize)) >= LargeDownloadMb)
                    {
                        _largeDownloadBytes = state.TotalDownloadSize;
                        LargeDownloadWaiting = true;
                        UpdateActionNote();
                        _toast.Show("The download is " + Megabytes(state.TotalDownloadSize) + ". Allow it once, then select Update now.");
                        break;
                    }

                    var progress = (state!.AlreadyDownloadedSize, state.AlreadyDownloadedFiles);
                    if (progress != last)
                    {
                        last = progress;
                        last_change = now;
                    }
                    else if (now - last_change > StallLimit)
                    {
                        _stalled = progress;
                        break;
                    }

                    seen_active = true;
                    ApplyProgress(state);
                }
                else if (seen_active || !startedHere || now - started > StartGrace)
                {
                    break;
                }

                await Task.Delay(ProgressPoll, ct);
            }
        }
        finally
        {
            _watching = false;
            IsDownloading = false;
            DownloadText = null;
            DownloadPercent = 0;
        }

        // A background watch that never saw activity skips the refresh, since nothing changed.
        if (seen_active || startedHere)
        {
            RefreshAsync();
        }
    }

    /// <summary>
    /// Null or zero total files counts as idle, and a download counts as done once downloaded files
    /// reach the total.
    /// </summary>
    private static bool IsActive(Downloads.DownloadStateResponse? state)
        => state is not null && state.TotalDownloadFiles > 0 && state.AlreadyDownloadedFiles < state.TotalDownloadFiles;

    private void ApplyProgress(Downloads.DownloadStateResponse state)
    {
        // Byte-based; e.g. 5 MB of 20 MB gives 25. A zero total gives 0 rather than a division by
        // zero.
        var percent = state.TotalDownloadSize > 0
            ? Math.Clamp(100.0 * state.AlreadyDownloadedSize / state.TotalDownloadSize, 0, 100)
            : 0;

        var text = $"Downloading {state.AlreadyDownloadedFiles} of {state.TotalDownloadFiles} files · {Megabytes(state.AlreadyDownloadedSize)} of {Megabytes(state.TotalDownloadSize)}";
        var file = FileNameForDisplay(state.CurrentDownloadingFileName);
        if (file is not null)
        {
            text += " · " + file;
        }

        DownloadText = text;
        DownloadPercent = Math.Round(percent);
        IsDownloading = true;
    }

    private static string? FileNameForDisplay(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var file = Path.GetFileName(name.Replace('\\', '/').TrimEnd('/'));

        // Names containing that substring, compared case-insensitively, are not shown.
        return string.IsNullOrEmpty(file) || file.Contains("eset", StringComparison.OrdinalIgnoreCase)
            ? null
            : file;
    }

    /// <summary>
    /// Binary megabytes: 1,048,576 bytes make 1 MB.
    /// </summary>
    private static double ToMegabytes(long bytes) => bytes / 1024.0 / 1024;

    private static string Megabytes(long bytes)
    {
        var mb = ToMegabytes(bytes);
        // Values of 10 MB and up show whole numbers, e.g. 12.4 gives "12 MB"; smaller ones keep
        // one optional decimal, e.g. 3.14 gives "3.1 MB".
        return mb >= 10 ? Math.Round(mb).ToString("0", CultureInfo.InvariantCulture) + " MB" : mb.ToString("0.#", CultureInfo.InvariantCulture) + " MB";
    }

    private void OnSnapshotChanged(object? sender, EventArgs e)
    {
        ApplySnapshot(_snapshots.Current);
        CheckedAt = _snapshots.CheckedAtUtc;
    }

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the time display setting changes any text here, since both refreshed methods format
        // times with it.
        if (e.PropertyName != nameof(IConsoleSettingsStore.TimeDisplay))
        {
            return;
        }

        UpdateActionNote();
        ApplyEmail();
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Keeps ShownError in step whenever the base class changes ErrorText.
        if (e.PropertyName == nameof(ErrorText))
        {
            UpdateShownError();
        }
    }

    private void UpdateShownError()
    {
        // The page's own error wins; the store's last error appears only while the store is
        // unreachable.
        ShownError = ErrorText ?? (_snapshots.IsReachable ? null : _snapshots.LastError);
    }

    private void ApplySnapshot(GuiSnapshot? snapshot)
    {
        // Runs before the null check so the error text updates even without a snapshot.
        UpdateShownError();
        if (snapshot is null)
        {
            return;
        }

        // Set first because ApplyInstalled, ApplyMethod and ApplyEmail all read _method.
        _method = ParseMethod(snapshot.UpdateMethod);

        ApplyInstalled(snapshot.Engine);
        ApplyLatest(snapshot.Engine);
        ApplyMethod();
        ApplyEmail();
        UpdateActionNote(snapshot);
    }

    private void ApplyInstalled(GuiEngine? engine)
    {
        var installed = engine?.Installed?.Trim();
        if (string.IsNullOrEmpty(installed))
        {
            InstalledValue = "Unknown";
            InstalledSub = "Endpoint protection did not report it.";
            InstalledStatus = UiStatus.Neutral;
            return;
        }

        // Drops anything from the first " (" on, e.g. "12345 (extra)" shows "12345".
        var bracket = installed.IndexOf(" (", StringComparison.Ordinal);
        InstalledValue = bracket > 0 ? installed[..bracket] : installed;
        var age = engine?.AgeDays;
        // Without an age the installed date text is shown, or nothing when that is blank too.
        InstalledSub = age is null
            ? string.IsNullOrWhiteSpace(engine?.InstalledDate) ? null : "Engine date " + engine!.InstalledDate
            : age switch
            {
                0 => "Updated today",
                1 => "Updated 1 day ago",
                _ => $"Updated {age} days ago",
            };

        InstalledStatus = EngineStatus(age, _method);
    }

    private static UiStatus EngineStatus(int? ageDays, UpdateSettings? method)
    {
        // An unknown age is Neutral; email and unset methods have no expected interval and show Ok
        // for any known age.
        if (ageDays is not { } age)
        {
            return UiStatus.Neutral;
        }

        var expected_days = method switch
        {
            UpdateSettings.Daily => 3,
            UpdateSettings.Weekly => 10,
            _ => (int?)null,
        };

        if (expected_days is not { } expected)
        {
            return UiStatus.Ok;
        }

        // Daily (3 days): ages 0 to 1 are Ok, 2 is Warn, 3 or more is Err. Weekly (10 days): 0 to
        // 8 Ok, 9 Warn, 10 or more Err.
        return age >= expected ? UiStatus.Err : age < expected - 1 ? UiStatus.Ok : UiStatus.Warn;
    }

    private void ApplyLatest(GuiEngine? engine)
    {
        var latest = engine?.Latest?.Trim();
        if (string.IsNullOrEmpty(latest))
        {
            LatestValue = "None";
            LatestSub = ProductNaming.ProductName() + " has not downloaded an update yet.";
            LatestStatus = UiStatus.Neutral;
            return;
        }

        var date = EngineVersion.AsDate(latest);
        // Shown as a date when the version parses as one; otherwise the raw version text.
        LatestValue = date is { } d ? TimeText.Date(d) : latest;
        LatestStatus = UiStatus.Acc;
        // IsBehind returns null when it cannot tell, which falls to the neutral wording.
        LatestSub = EngineVersion.IsBehind(engine) switch
        {
            false => "You have the latest",
            true => "Downloaded, not installed yet",
            _ => date is null ? "Newest download" : "Release date of the newest download",
        };
    }

    private void ApplyMethod()
    {
        MethodNeedsSetUp = _method is null;
        MethodStatus = _method is null ? UiStatus.Warn : UiStatus.Ok;
        (MethodValue, MethodSub) = _method switch
        {
            UpdateSettings.Daily => ("Online update", "Daily updates from the update server"),
            UpdateSettings.Weekly => ("Online update", "Weekly update package from the update server"),
            UpdateSettings.Pop3 => ("Email updates", "Update mail by POP3"),
            UpdateSettings.IMAP => ("Email updates", "Update mail by IMAP"),
            UpdateSettings.ExternalMailClient => ("Email updates", "Update mail from a mail client folder"),
            _ => ("Not set up", "Set it up in Tools, Set-up."),
        };
    }

    /// <summary>
    /// Parsing ignores case; IsDefined rejects numeric strings such as "42", which TryParse would
    /// accept.
    /// </summary>
    private static UpdateSettings? ParseMethod(string? serverName)
        => Enum.TryParse<UpdateSettings>(serverName?.Trim(), true, out var method)
            && Enum.IsDefined(method)
            ? method
            : null;

    private void ApplyEmail()
    {
        EmailInUse = _method is UpdateSettings.Pop3 or UpdateSettings.IMAP or UpdateSettings.ExternalMailClient;
        EmailUseText = _snapshots.Current is null ? "Not known yet" : EmailInUse ? "In use" : "Not in use";
        // The mailbox check line is hidden for the mail-client-folder method, which has no mailbox
        // connection.
        ShowMailboxCheck = _method != UpdateSettings.ExternalMailClient;

        var display = _settings.TimeDisplay;
        // Order of checks: email not in use, email view not loaded, no parsable connect time
        // ("Never"), else the time plus the check result.
        MailboxCheckText = !EmailInUse
            ? "Not in use"
            : _email is null
                ? "Not known yet"
                : ParseServerTime(_email.LastTimeEmailUpdateConnected) is { } checked_email
                    ? TimeText.DateTime(checked_email, display) + ", " + (_email.LastEmailUpdateConnectionCheck ? "ok" : "failed")
                    : "Never";

        if (_email is null)
        {
            SmtpText = "Not known yet";
            return;
        }

        var sent = ParseServerTime(_email.LastTimeSendClientEmailConnected);
        // Known status codes get friendly wording; any other value is shown as its trimmed raw
        // text.
        var check = _email.LastSmtpClientConnectionCheck?.Trim().ToUpperInvariant() switch
        {
            null or "" => null,
            "OK" => "sent",
            "NOT CONFIGURED" => "SMTP is not set up",
            "CLIENTSTATE IN SYNC" => "started, not confirmed",
            _ => _email.LastSmtpClientConnectionCheck.Trim(),
        };

        // Combines time and status, e.g. no send time with status "OK" gives "Never (sent)".
        SmtpText = sent is { } sent_at
            ? check is null ? TimeText.DateTime(sent_at, display) : TimeText.DateTime(sent_at, display) + ", " + check
            : check is null ? "Never" : "Never (" + check + ")";
    }

    /// <summary>
    /// Server times use the exact "yyyy-MM-dd HH:mm:ss" form, are read as UTC, and anything else
    /// gives null.
    /// </summary>
    private static DateTime? ParseServerTime(string? text)
        => DateTime.TryParseExact(
            text?.Trim(),
            "yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed)
            ? parsed
            : null;

    private void UpdateActionNote() => UpdateActionNote(_snapshots.Current);

    /// <summary>
    /// Precedence: pending approval, then approved large download, then last and next update times
    /// from the snapshot.
    /// </summary>
    private void UpdateActionNote(GuiSnapshot? snapshot)
    {
        if (LargeDownloadWaiting && !AllowLargeOnce)
        {
            ActionNote = "The next download is " + Megabytes(_largeDownloadBytes) + ". It needs your approval.";
            return;
        }

        if (LargeDownloadWaiting)
        {
            ActionNote = "Update now downloads " + Megabytes(_largeDownloadBytes) + " once.";
            return;
        }

        if (snapshot is null)
        {
            ActionNote = null;
            return;
        }

        var display = _settings.TimeDisplay;
        var last = snapshot.LastUpdateUtc is { } last_utc ? "Last update " + TimeText.DateTime(last_utc, display) + "." : "No update run yet.";
        var next = snapshot.NextUpdateUtc is { } next_utc ? " Next check at " + TimeText.DateTime(next_utc, display) + "." : string.Empty;
        ActionNote = last + next;
    }

    /// <summary>
    /// Unsubscribes so the long-lived stores no longer hold this view model.
    /// </summary>
    public override void Dispose()
    {
        _snapshots.Changed -= OnSnapshotChanged;
        _settings.PropertyChanged -= OnSettingChanged;
        base.Dispose();
    }
}
