/*
 * Runs the per-user tray agent: a WinForms application context that polls the client service over
 * a pipe every five seconds, turns each status snapshot into a flyout model, and pushes that model
 * onto the tray icon, the tooltip and the context menu. Flyout and details windows read the model
 * through ITrayHost and redraw when Changed fires. Balloon tips announce update, restart and
 * backup-notice events, and a flag records whether clicking the current balloon opens backup
 * tooling or the flyout. Commands and server-address saves go through the same host and trigger a
 * refresh.
 */
using System.Diagnostics;
using System.Drawing;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Helpers.File;
using Patch.Management.Core.Helpers.IPC;
using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.Models;
using Patch.Management.Core.Tray;

namespace Patch.Management.ClientSystemTray;

public sealed class SystemTrayContext : System.Windows.Forms.ApplicationContext, ITrayHost
{
    /// <summary>
    /// Polling interval for the status timer, and the window after a flyout closes during which a
    /// left click does not reopen it.
    /// </summary>
    const int RefreshMs = 5000;
    const long ReopenGuardMs = 500;
    /// <summary>
    /// Evaluated once per process; decides whether backup notices are shown and how backup programs
    /// are launched.
    /// </summary>
    static readonly bool Elevated = IsElevated();

    readonly NotifyIcon _icon = new();
    readonly TrayMenuStrip _menu = new();
    readonly System.Windows.Forms.ToolStripMenuItem _status, _server, _wu, _reboot;
    readonly TrayRebootToasts _rebootToasts = new();
    readonly System.Windows.Forms.ToolStripMenuItem _openBackup;
    readonly System.Windows.Forms.ToolStripMenuItem _openConsole;
    readonly System.Windows.Forms.ToolStripSeparator _backupSeparator = new();
    readonly TrayIcons _icons = new();
    readonly System.Windows.Forms.Timer _timer = new() { Interval = RefreshMs };
    readonly BackupNoticeToasts _noticeToasts = new();
    /// <summary>
    /// Starts at long.MinValue so the reopen guard never blocks before a flyout has closed once.
    /// </summary>
    long _flyoutClosedAt = long.MinValue;
    ClientStatusResponse? _snapshot;
    WuTrayStatus? _previousWu;
    BackupNoticeToast? _notice;
    TrayBadge? _badge;
    int _iconSize;
    TrayFlyout? _flyout;
    /// <summary>
    /// Last cursor position seen over the icon, used by Anchor when the icon rectangle cannot be
    /// read.
    /// </summary>
    Point? _iconPoint;
    bool _refreshing;
    bool _noticeFetchRunning;
    TrayDetailsForm? _details;
    /// <summary>
    /// True only while the visible balloon is a backup notice and some backup program is installed;
    /// every other balloon clears it.
    /// </summary>
    bool _balloonOpensBackup;
    bool _disposed;

    public TrayFlyoutModel Model { get; private set; } = null!;
    public event EventHandler? Changed;
    internal TrayPalette Palette { get; private set; } = TrayPalette.Current;
    bool ITrayHost.Elevated => Elevated;
    TrayPalette ITrayHost.Palette => Palette;

    /// <summary>
    /// Status rows are built first so Rebuild can fill them; Rebuild runs before the icon is made
    /// visible, so it never appears without an image or text.
    /// </summary>
    public SystemTrayContext()
    {
        _status = Info();
        _server = Info();
        _wu = Info();
        _reboot = Info();
        var details = new System.Windows.Forms.ToolStripMenuItem("Open Patch Management");
        details.Click += (_, _) => ShowFlyout(false);
        var openDetails = new System.Windows.Forms.ToolStripMenuItem("Open details");
        openDetails.Click += (_, _) => OpenDetails();
        _openBackup = new System.Windows.Forms.ToolStripMenuItem("Open backup");
        _openBackup.Click += (_, _) => OpenBackup();
        _openConsole = new System.Windows.Forms.ToolStripMenuItem("Open backup console");
        _openConsole.Click += (_, _) => OpenConsole();
        // Menu order: status, server, reboot and update rows, then the open actions, with the
        // backup group behind its own separator.
        _menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[]
        {
            _status, _server, _reboot, _wu, new System.Windows.Forms.ToolStripSeparator(),
            details, openDetails, _backupSeparator, _openBackup, _openConsole
        });
        TrayMenuTheme.Apply(_menu, Palette);
        Rebuild();
        _icon.ContextMenuStrip = _menu;
        _icon.Visible = true;
        _icon.MouseMove += (_, _) => _iconPoint = System.Windows.Forms.Cursor.Position;
        _icon.MouseDown += (_, _) => _iconPoint = System.Windows.Forms.Cursor.Position;
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) ToggleFlyout();
        };
        _icon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) OpenDetails();
        };
        _icon.BalloonTipClicked += (_, _) =>
        {
            if (_balloonOpensBackup) OpenBackup();
            else ShowFlyout(false);
        };
        _icon.BalloonTipClosed += (_, _) => _balloonOpensBackup = false;
        SystemEvents.UserPreferenceChanged += ThemeChanged;
        // The first refresh is started here without awaiting it, so the menu fills before the
        // first timer tick.
        _timer.Tick += async (_, _) => await RefreshAsync();
        _timer.Start();
        _ = RefreshAsync();
    }

    protected override void Dispose(bool disposing)
    {
        // SystemEvents.UserPreferenceChanged is static and keeps this instance referenced until it
        // is unsubscribed here.
        if (disposing && !_disposed)
        {
            _disposed = true;
            SystemEvents.UserPreferenceChanged -= ThemeChanged;
            _timer.Dispose();
            _flyout?.Dispose();
            _details?.Dispose();
            _icon.Visible = false;
            _icon.Dispose();
            _menu.Dispose();
            _icons.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void ExitThreadCore()
    {
        // Hides the icon on exit so it does not remain in the notification area after the thread
        // ends.
        _icon.Visible = false;
        base.ExitThreadCore();
    }

    /// <summary>
    /// One refresh at a time: timer ticks and command calls that arrive while a pipe request is
    /// pending return immediately, so a command's follow-up refresh can be skipped if one is
    /// already running.
    /// </summary>
    async Task RefreshAsync()
    {
        if (_refreshing || _disposed) return;
        _refreshing = true;
        try
        {
            var snapshot = await ClientStatusPipeClient.GetStatusAsync();
            // The context may have been disposed while the pipe call was awaited.
            if (_disposed) return;
            _snapshot = snapshot;
            // The stored notice is dropped once the service reports no unread notices, which
            // removes it from the flyout model.
            if (snapshot?.Backup is not { NoticesUnread: > 0 }) _notice = null;
            Rebuild();
            var wu = snapshot?.Wu;
            // The previous update status is kept so ShowBalloon can compare against it before it
            // is replaced below.
            if (WuTrayView.ShowBalloon(_previousWu, wu))
            {
                _balloonOpensBackup = false;
                _icon.ShowBalloonTip(10000, "Windows updates", WuTrayView.Headline(wu), ToolTipIcon.Info);
            }
            _previousWu = wu;
            var reboot = TrayRebootView.Toast(snapshot?.Reboot, DateTimeOffset.UtcNow, _rebootToasts);
            if (reboot is not null)
            {
                _balloonOpensBackup = false;
                _icon.ShowBalloonTip(15000, "Restart by your IT administrator", reboot, ToolTipIcon.Warning);
            }
            // The notice fetch runs without being awaited, so a slow backup request does not hold
            // the refresh guard.
            if (_noticeToasts.ShouldFetch(snapshot?.Backup, Elevated,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())) _ = ShowNoticeToastAsync();
        }
        finally { _refreshing = false; }
    }

    void Rebuild()
    {
        // A null snapshot is passed through as is; the notice is withheld from elevated sessions.
        Model = TrayFlyoutView.Build(new TrayInputs
        {
            Snapshot = _snapshot,
            Packages = ReadPackages(_snapshot),
            GuiInstalled = Installed(GuiPath),
            ConsoleInstalled = Installed(ConsolePath),
            Notice = Elevated ? null : _notice,
            Now = DateTimeOffset.UtcNow
        });
        var size = TrayNative.SmallIconSize();
        // The icon image is replaced only when the badge or the system small-icon size changes,
        // and stale icons are released after the new one is assigned.
        if (_badge != Model.Badge || _iconSize != size)
        {
            _icon.Icon = _icons.For(Model.Badge, size);
            _icons.DisposeStale();
            _badge = Model.Badge;
            _iconSize = size;
        }
        if (_icon.Text != Model.Tooltip) _icon.Text = Model.Tooltip;
        _status.Text = Model.MenuStatus;
        // Rows whose model text is null are hidden rather than shown empty.
        _server.Available = Model.MenuServer is not null;
        _server.Text = Model.MenuServer ?? string.Empty;
        _wu.Available = Model.MenuWu is not null;
        _wu.Text = Model.MenuWu ?? string.Empty;
        _reboot.Available = Model.MenuReboot is not null;
        _reboot.Text = Model.MenuReboot ?? string.Empty;
        _openBackup.Available = Model.Backup.OpenBackup;
        _openConsole.Available = Model.Backup.OpenConsole;
        // The backup separator is shown only when at least one backup action is.
        _backupSeparator.Available = Model.Backup.OpenBackup || Model.Backup.OpenConsole;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Package activity comes from json/packages.json beside the executable when it reads and
    /// parses; otherwise from the snapshot, otherwise an empty list.
    /// </summary>
    static IReadOnlyList<PackageActivity> ReadPackages(ClientStatusResponse? snapshot) =>
        AtomicFile.Read(Path.Combine(AppContext.BaseDirectory, "json", "packages.json"),
            json => System.Text.Json.JsonSerializer.Deserialize<PackagesActivities>(json)?.Packages)
            .Value
        ?? snapshot?.Packages
        ?? [];

    void ThemeChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only general, colour and visual-style preference changes can affect the palette.
        if (_disposed
            || e.Category is not (UserPreferenceCategory.General or UserPreferenceCategory.Color
                or UserPreferenceCategory.VisualStyle))
            return;
        var palette = TrayPalette.Current;
        // Returns early when TrayPalette.Current yields the same instance as the one in use.
        if (ReferenceEquals(palette, Palette)) return;
        Palette = palette;
        TrayMenuTheme.Apply(_menu, Palette);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    void ToggleFlyout()
    {
        // A flyout disposed elsewhere is forgotten so a new one can be created.
        if (_flyout is { IsDisposed: true }) _flyout = null;
        if (_flyout is not null)
        {
            // A click while the flyout's Showing flag is set leaves it open.
            if (!_flyout.Showing) _flyout.Close();
            return;
        }
        // Example: a flyout closed at tick 10,000 and a click at 10,300 gives 9,800 < 10,000, so
        // nothing opens; at 10,600 it opens.
        if (Environment.TickCount64 - ReopenGuardMs < _flyoutClosedAt) return;
        ShowFlyout(false);
    }

    void ShowFlyout(bool settings)
    {
        if (_flyout is { IsDisposed: true }) _flyout = null;
        if (_flyout is not null)
        {
            // A plain request reuses the open flyout; a settings request closes it and opens a new
            // one in settings mode.
            if (!settings)
            {
                _flyout.Activate();
                return;
            }
            _flyout.Close();
        }
        var flyout = new TrayFlyout(this, Anchor(), settings);
        flyout.FormClosed += (_, _) =>
        {
            // The reference check keeps a closing old flyout from clearing a newer one; only
            // flyouts that were actually shown start the reopen guard.
            if (ReferenceEquals(_flyout, flyout)) _flyout = null;
            if (flyout.WasShown) _flyoutClosedAt = Environment.TickCount64;
        };
        _flyout = flyout;
        flyout.Show();
    }
    public void OpenServerAddress() => ShowFlyout(true);

    /// <summary>
    /// Fallbacks in order: icon rectangle, last cursor point as a 1×1 box, notification area,
    /// taskbar edge, bottom-right corner of the primary working area.
    /// </summary>
    Rectangle Anchor()
    {
        if (TrayNative.IconRectangle(_icon) is { } rect) return rect;
        if (_iconPoint is { } point) return new Rectangle(point, new Size(1, 1));
        if (TrayNative.NotificationArea() is { } tray) return tray;
        // A side taskbar yields a one-pixel strip along its right edge; otherwise one along its
        // bottom. A bottom bar at (0,1040,1920,40) gives (0,1079,1920,1).
        if (TrayNative.Taskbar() is var (bar, edge))
            return edge is TrayEdge.Left or TrayEdge.Right
                ? new Rectangle(bar.Right - 1, bar.Top, 1, bar.Height)
                : new Rectangle(bar.Left, bar.Bottom - 1, bar.Width, 1);
        var area = (System.Windows.Forms.Screen.PrimaryScreen
                    ?? System.Windows.Forms.Screen.AllScreens[0]).WorkingArea;
        return new Rectangle(area.Right - 1, area.Bottom - 1, 1, 1);
    }

    public void OpenDetails()
    {
        // A single details window is kept; a second request restores it if minimized and brings it
        // forward.
        if (_details is null)
        {
            var details = new TrayDetailsForm(this);
            details.FormClosed += (_, _) =>
            {
                if (ReferenceEquals(_details, details)) _details = null;
            };
            _details = details;
            details.Show();
        }
        else if (_details.WindowState == FormWindowState.Minimized)
            _details.WindowState = FormWindowState.Normal;
        _details.Activate();
    }

    public async Task<WuCommandResponse?> SendWuAsync(string request)
    {
        var response = await ClientStatusPipeClient.SendWuCommandAsync(request);
        await RefreshAsync();
        return response;
    }

    public async Task<RebootCommandResponse?> SendRebootAsync(string request)
    {
        var response = await ClientStatusPipeClient.SendRebootCommandAsync(request);
        await RefreshAsync();
        return response;
    }

    /// <summary>
    /// The machine-wide config key is written directly first; only an access-denied result from a
    /// non-elevated session falls back to the elevated helper, run on the thread pool because it
    /// blocks up to 30 seconds.
    /// </summary>
    public async Task<ServerPinResult> SaveServerAddressAsync(string address)
    {
        var result = ServerPin.Write(new RegistryHelper(), @"SOFTWARE\Albetro\PatchManagement\Config", address);
        if (result == ServerPinResult.AccessDenied && !Elevated)
            result = await Task.Run(() => SaveElevated(address));
        if (_disposed) return result;
        _ = RefreshAsync();
        return result;
    }

    public void ShowServerAddressResult(ServerPinResult result)
    {
        if (_disposed) return;
        _balloonOpensBackup = false;
        var problem = TrayFlyoutView.AddressError(result, Elevated);
        _icon.ShowBalloonTip(10000, "PM server address",
            problem ?? "Server address saved. The PM service uses it at its next sync.",
            problem is null ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }

    /// <summary>
    /// Relaunches this executable with the runas verb; Program.Main detects the arguments and
    /// performs the save, and the exit code is mapped back to a result.
    /// </summary>
    static ServerPinResult SaveElevated(string address)
    {
        var arguments = ServerPinElevatedSave.Arguments(address);
        // Arguments returns null for an address it does not accept, and no process is started.
        if (arguments is null) return ServerPinResult.InvalidAddress;
        try
        {
            using var helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            });
            // No process or no exit within 30 seconds counts as access denied.
            if (helper is null || !helper.WaitForExit(30000)) return ServerPinResult.AccessDenied;
            return ServerPinElevatedSave.FromExitCode(helper.ExitCode);
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // Native error 1223 is mapped to Declined; other launch failures below become
            // AccessDenied.
            return ServerPinResult.Declined;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException or PlatformNotSupportedException)
        {
            return ServerPinResult.AccessDenied;
        }
    }
    public void DismissNotice()
    {
        _notice = null;
        Rebuild();
    }

    /// <summary>
    /// Reads the server install path from the 64-bit machine view; a missing key passes null on,
    /// and registry access errors yield null.
    /// </summary>
    static string? ConsolePath
    {
        get
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey(
                    @"SOFTWARE\Albetro\Albetro Patch Management Server");
                return BackupTrayView.ConsolePath(key?.GetValue("Path") as string);
            }
            catch (Exception e) when (e is System.Security.SecurityException
                or UnauthorizedAccessException or IOException)
            {
                return null;
            }
        }
    }

    static bool Installed(string? path) => path is not null && System.IO.File.Exists(path);

    static string? GuiPath => BackupTrayView.GuiPath(AppContext.BaseDirectory);

    /// <summary>
    /// The backup GUI beside the tray executable is preferred, with the console as the fallback.
    /// </summary>
    public void OpenBackup()
    {
        if (Installed(GuiPath)) Start(GuiPath!, "PM Backup did not start.");
        else OpenConsole();
    }

    public void OpenConsole()
    {
        var path = ConsolePath;
        // Does nothing when the console is not installed.
        if (!Installed(path)) return;
        Start(path!, "The backup console did not start.");
    }

    async Task ShowNoticeToastAsync()
    {
        // Only one notice fetch runs at a time; repeated triggers while one is pending are
        // ignored.
        if (_noticeFetchRunning) return;
        _noticeFetchRunning = true;
        try
        {
            var response = await ClientStatusPipeClient.SendBackupAsync("BK_NOTICES");
            if (_disposed || response is not { Ok: true }) return;
            // Next picks which notice, if any, to announce; null means nothing new to show.
            var notice = _noticeToasts.Next(response.Notices);
            if (notice is null) return;
            _notice = notice;
            _balloonOpensBackup = Installed(GuiPath) || Installed(ConsolePath);
            _icon.ShowBalloonTip(15000, notice.Title, notice.Text, ToolTipIcon.Info);
            Rebuild();
        }
        finally { _noticeFetchRunning = false; }
    }

    static void Start(string path, string failure)
    {
        // When elevated, the target path is passed as an argument to explorer.exe instead of being
        // started directly; otherwise it starts in its own folder.
        var info = Elevated
            ? new ProcessStartInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
            { UseShellExecute = false }
            : new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path)! };
        if (Elevated) info.ArgumentList.Add(path);
        try
        {
            // Only the launch is checked; the handle is released at once and the program is not
            // waited on.
            using var launched = Process.Start(info);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        {
            System.Windows.Forms.MessageBox.Show(
                failure, "PM Backup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// If querying the identity throws, the session is treated as elevated.
    /// </summary>
    static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Status rows are tagged "info" and open the details window when clicked.
    /// </summary>
    System.Windows.Forms.ToolStripMenuItem Info()
    {
        var item = new System.Windows.Forms.ToolStripMenuItem { Tag = "info" };
        item.Click += (_, _) => OpenDetails();
        return item;
    }
}
