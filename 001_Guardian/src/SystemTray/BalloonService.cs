/*
 * Builds the tray icon and its right-click menu in code and keeps the menu's header, status line
 * and item labels current. The constructor wires each menu item to an action in the class's other
 * part, such as update, full scan, mute toggle or opening a console page. It also subscribes to
 * the dialog service, the licence service and the mute store so that balloons and labels react to
 * their changes. Each time the menu opens, UpdateMenuStatus rewrites the status dot, its text, the
 * engine version beside the update item and the mute item's label. Balloons raised while a dialog
 * is open wait in a bounded queue of HeldBackBalloon records.
 */
using Guardian.Clients.GuardianServerService;
using System;
using System.Collections.Generic;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Clients.GuardianServerService.Models.Tasks;
using Guardian.Commands;
using Guardian.Components;
using Guardian.Helpers;
using Guardian.Services;
using Guardian.Services.Interfaces;
using Guardian.Stores;
using Guardian.Stores.Interfaces;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Guardian.SystemTray
{
    // The tray icon, its context menu and the balloons it shows. The menu takes its
    // styles and brushes from the application's resources, so it follows the palette.
    public partial class BalloonService : IBalloonService
    {
        private readonly TaskbarIcon _taskbarIcon;
        private readonly IPageNavigator _navigator;
        private readonly ITasksService _tasks;
        private readonly IComputerActionsService _actions;
        private readonly ISnapshotStore _snapshots;
        private readonly INotificationMuteStore _mute;
        private readonly IDialogService _dialogs;
        private readonly MenuItem _updateItem;
        private readonly MenuItem _scanItem;
        private readonly MenuItem _muteItem;
        private readonly MenuItem _openItem;
        /// <summary>
        /// Assigned by Header while the menu is built, so ApplyAppName checks it for null before
        /// renaming the title.
        /// </summary>
        private TextBlock? _headerText;
        /// <summary>
        /// Created in the constructor before Header runs, because Header places both in the title;
        /// UpdateMenuStatus rewrites them on every menu opening.
        /// </summary>
        private readonly StatusDot _statusDot;
        private readonly TextBlock _statusText;

        /// <summary>
        /// AddBalloonMessage enqueues only while Count is below this, so a sixth balloon during one
        /// dialog is dropped rather than replacing an older one.
        /// </summary>
        private const int HeldBackLimit = 5;
        /// <summary>
        /// Used by the update and scan actions when their call fails with one of the exceptions
        /// IsServerError accepts, pointing the user to Tools.
        /// </summary>
        private const string NoAnswerText = "The server service did not answer. Run the connection test in Tools.";
        /// <summary>
        /// A queue, so held balloons are replayed in the order they arrived once the dialog closes.
        /// </summary>
        private readonly Queue<HeldBackBalloon> _heldBack = new();

        public BalloonService(
            IPageNavigator navigator,
            ITasksService tasks,
            IComputerActionsService actions,
            ISnapshotStore snapshots,
            INotificationMuteStore mute,
            IDialogService dialogs)
        {
            _navigator = navigator;
            _tasks = tasks;
            _actions = actions;
            _snapshots = snapshots;
            _mute = mute;
            _dialogs = dialogs;
            // Balloons are kept out of the way of a dialog over the console. They are
            // held back rather than refused, and drained the moment the dialog closes.
            _dialogs.PropertyChanged += OnDialogChanged;

            var appName = AppName();
            // FindResource throws when a key is absent, so all four styles must exist in the
            // application's resources before this service is built.
            var menuStyle = (Style)Application.Current.FindResource("SystemTray.ContextMenuStyle");
            var itemStyle = (Style)Application.Current.FindResource("SystemTray.MenuItemStyle");
            var separatorStyle = (Style)Application.Current.FindResource("SystemTray.SeparatorStyle");
            var headerStyle = (Style)Application.Current.FindResource("SystemTray.HeaderStyle");
            // Header accepts a null icon and then leaves the image out of the title.
            var icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            _statusDot = new StatusDot
            {
                Margin = new Thickness(0, 0, 6, 0)
            };
            _statusText = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A resource reference rather than a fixed brush, so the text colour changes when the
            // merged palette dictionary is swapped.
            _statusText.SetResourceReference(TextBlock.ForegroundProperty, "Text2Brush");

            // The returned task is discarded; the async action catches server errors itself and
            // re-enables its item in a finally block.
            _updateItem = Item("Update now", "\uE896", itemStyle,
                () => _ = UpdateNowAsync());
            _scanItem = Item("Start full scan", "\uEA18", itemStyle,
                () => _ = StartFullScanAsync());
            _muteItem = Item("Mute notifications for 24 hours", "\uE7ED", itemStyle,
                ToggleMute);

            var menu = new ContextMenu { Style = menuStyle };
            // Title: the product's icon, its name and the server's verdict.
            menu.Items.Add(new MenuItem { Style = headerStyle, Header = Header(appName, icon) });
            menu.Items.Add(new Separator { Style = separatorStyle });
            // Console first, as the one thing a click on the icon is for.
            _openItem = Item($"Open {appName}", "\uE8A7", itemStyle,
                () => ShowConsole(null));
            menu.Items.Add(_openItem);
            menu.Items.Add(new Separator { Style = separatorStyle });
            menu.Items.Add(_updateItem);
            menu.Items.Add(_scanItem);
            menu.Items.Add(new Separator { Style = separatorStyle });
            menu.Items.Add(_muteItem);
            menu.Items.Add(new Separator { Style = separatorStyle });
            menu.Items.Add(Item("Tools and diagnostics", "\uE90F", itemStyle,
                () => ShowConsole(PageKey.Tools)));
            menu.Items.Add(Item("Support contacts", "\uE717", itemStyle,
                () => ShowConsole(PageKey.About)));
            menu.Items.Add(new Separator { Style = separatorStyle });
            // Shuts the whole program down, not just the window.
            menu.Items.Add(Item("Close console", "\uE8BB", itemStyle, CloseConsole));

            // The status is refreshed only when the menu opens, so it shows the snapshot as it was
            // at that moment.
            menu.Opened += (_, _) => UpdateMenuStatus();

            _taskbarIcon = new TaskbarIcon
            {
                Icon = icon,
                ToolTipText = appName,
                MenuActivation = PopupActivationMode.RightClick,
                ContextMenu = menu,
                // A click or a double click on the icon opens the console as well.
                LeftClickCommand = new ButtonCommandHandler(_ => ShowConsole(null)),
                DoubleClickCommand = new ButtonCommandHandler(_ => ShowConsole(null))
            };
            // An icon made in code is never loaded into a window, so it is put in the tray here;
            // false keeps the process out of Windows' efficiency mode.
            _taskbarIcon.ForceCreate(false);

            // The licence is learned a moment after launch; the name follows it.
            LicenseTypeService.Instance.PropertyChanged += (_, e) =>
            {
                // Only a change of the licence type renames the icon, menu and title; other
                // properties are ignored.
                if (e.PropertyName != nameof(LicenseTypeService.LicenseType))
                {
                    return;
                }
                // Invoke moves the rename onto the UI thread, because the event may be raised
                // elsewhere; with no Application it is skipped.
                Application.Current?.Dispatcher.Invoke(ApplyAppName);
            };

            // Muting also closes a balloon that is already up.
            _mute.PropertyChanged += (_, e) =>
            {
                // Only the change into the muted state closes a balloon; resuming leaves the tray
                // as it is.
                if (e.PropertyName == nameof(_mute.IsMuted) && _mute.IsMuted)
                {
                    _taskbarIcon.CloseBalloon();
                }
            };
        }

        // The product's name, which may change once the licence is known.
        private static string AppName() => ProductNaming.ProductName();

        /// <summary>
        /// The name appears in three places: the tooltip, the open item and the menu title.
        /// </summary>
        private void ApplyAppName()
        {
            var appName = AppName();
            _taskbarIcon.ToolTipText = appName;
            _openItem.Header = $"Open {appName}";
            if (_headerText is not null)
            {
                _headerText.Text = appName;
            }
        }

        // The product's icon, then its name and, under it, the server's verdict on the
        // installation.
        private FrameworkElement Header(string appName, Icon? icon)
        {
            var header = new DockPanel();

            if (icon is not null)
            {
                // Converts the icon handle into a 28 by 28 bitmap; freezing it makes it read-only,
                // so WPF can share it without tracking changes.
                var mark = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(28, 28));
                mark.Freeze();
                var image = new System.Windows.Controls.Image { Source = mark, Width = 28, Height = 28, Margin = new Thickness(0, 0, 10, 0) };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                // Docked left; the text panel added last fills the remaining width, since a
                // DockPanel fills with its last child by default.
                DockPanel.SetDock(image, Dock.Left);
                header.Children.Add(image);
            }

            var verdict = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            verdict.Children.Add(_statusDot);
            verdict.Children.Add(_statusText);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _headerText = new TextBlock { Text = appName, FontWeight = FontWeights.SemiBold };
            text.Children.Add(_headerText);
            text.Children.Add(verdict);
            header.Children.Add(text);

            return header;
        }

        private void UpdateMenuStatus()
        {
            // The snapshot may be null; the null-conditional reads below then fall back to the
            // status mapping of a null overall value.
            var s = _snapshots.Current;
            // When ServerState supplies a chip text, the server's connection state is shown in
            // place of the snapshot's overall verdict.
            var chip = ServerState.Chip(_snapshots);
            if (chip is not null)
            {
                _statusDot.Status = ServerState.Status(_snapshots);
                _statusText.Text = chip;
            }
            else
            {
                _statusDot.Status = UiStatusMap.From(s?.Overall);
                _statusText.Text = OverallStatusText.For(_statusDot.Status, s);
            }

            // The trimmed engine version goes beside the update item: " 1234 " becomes "engine
            // 1234", while a null or blank value leaves the text empty.
            var engine = s?.Engine?.Installed?.Trim();
            _updateItem.InputGestureText = string.IsNullOrEmpty(engine)
                ? string.Empty
                : $"engine {engine}";

            // A set expiry time means muted; the remaining time is computed once against the
            // current UTC clock and does not count down while the menu stays open.
            if (_mute.MutedUntilUtc is { } until)
            {
                _muteItem.Header = "Resume notifications";
                _muteItem.Icon = "\uEA8F";
                _muteItem.InputGestureText = MuteText.Remaining(until, DateTime.UtcNow);
            }
            else
            {
                _muteItem.Header = "Mute notifications for 24 hours";
                _muteItem.Icon = "\uE7ED";
                _muteItem.InputGestureText = string.Empty;
            }
        }

        /// <summary>
        /// Mute and Resume raise IsMuted changes on the store, which the constructor's handler uses
        /// to close an open balloon.
        /// </summary>
        private void ToggleMute()
        {
            if (_mute.IsMuted) _mute.Resume();
            else _mute.Mute();
        }

        /// <summary>
        /// Every item runs its action through a command that ignores the command parameter; the
        /// glyph string is passed as the item's Icon for the style to render.
        /// </summary>
        private static MenuItem Item(string header, string glyph, Style style, Action onClick) => new()
        {
            Header = header,
            Icon = glyph,
            Style = style,
            Command = new ButtonCommandHandler(_ => onClick())
        };

        /// <summary>
        /// Holds the arguments of one AddBalloonMessage call, so OnDialogChanged can replay it
        /// unchanged.
        /// </summary>
        private sealed record HeldBackBalloon(
            string? Text,
            int? TimeOut,
            MessageType MessageType,
            PageKey? OpenPage,
            string? ActionText);
    }
}
