/*
 * Runs the main window, which closes and minimizes into a system tray icon instead of exiting. A
 * hook on its window procedure receives paths forwarded by a second copy of the app, splits them
 * and passes them to the view model's DropFiles. Files dropped on the window go to the view
 * model's drop command. The tray menu reopens the window, opens Preferences or About, or ends the
 * process.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using IRIS.Helpers;
using IRIS.ViewModels;
using IRIS.Views;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;
using Application = System.Windows.Application;
using DataGrid = System.Windows.Controls.DataGrid;

namespace IRIS
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region Public Constructors

        /// <summary>
        ///     Constructor for the main window
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The hook is added on Loaded because the window handle exists only from then on. The
            // handle is taken from Application.Current.MainWindow and stored in the static
            // WindowHandle.
            Loaded += (s, e) =>
            {
                WindowHandle = new WindowInteropHelper(Application.Current.MainWindow).Handle;
                HwndSource.FromHwnd(WindowHandle)?.AddHook(HandleMessages);
            };
            InitializeComponent();
            // _notifyIcon must exist before InitializeNotifyIcon, which uses it at once.
            _notifyIcon = new NotifyIcon();
            InitializeNotifyIcon();
        }
        #endregion Public Constructors

        internal void HandleParameter(string[] args)
        {
            try
            {
                // If DataContext is not a MainWindowViewModel, or DropFiles throws, the forwarded
                // paths are dropped without notice.
                vm = (MainWindowViewModel)DataContext;
                vm.DropFiles(args);
            }
            catch
            {
                // ignored
            }
        }

        #region Protected Methods

        /// <summary>
        ///     Reserving some space in window for tray icon.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnStateChanged(EventArgs e)
        {
            // Each state change runs the tray setup again, which ends in SystemTrayVisibility.
            // Minimizing shows the tray icon and restoring hides it.
            InitializeNotifyIcon();
            base.OnStateChanged(e);
        }
       
        private void InitializeNotifyIcon()
        {
            try
            {
                // The relative path is resolved against the current working directory. If loading
                // fails, the catch skips the menu and visibility steps below.
                _notifyIcon.Icon = new Icon(@"Resources/iris.ico");
                _notifyIcon.Text = "Iris";
                _notifyIcon.DoubleClick += NotifyIcon_Click;
                _notifyIcon.ContextMenuStrip = new ContextMenuStrip();
                _notifyIcon.ContextMenuStrip.Items.Add("Preferences", null, OnClickNavigateIconPreference);
                _notifyIcon.ContextMenuStrip.Items.Add("About", null, OnClickAbout);
                // A "-" entry becomes a separator in a ContextMenuStrip.
                _notifyIcon.ContextMenuStrip.Items.Add("-");
                _notifyIcon.ContextMenuStrip.Items.Add("Exit", null, OnClickExit);
                SystemTrayVisibility();
            }
            catch
            {
                // ignored
            }
        }

        private void OnClickAbout(object sender, EventArgs e)
        {
            var about = new About();
            about.ShowDialog();
        }

        /// <summary>
        ///     Files dropped on the window go to the view model's drop command.
        /// </summary>
        private void OnDropFiles(object sender, System.Windows.DragEventArgs e)
        {
            ((MainWindowViewModel)DataContext).DroppedFileCommand.Execute(e);
        }

        private void OnClickNavigate(object sender, EventArgs e)
        {
            var preferences = new Preferences();
            preferences.ShowDialog();
        }

        /// <summary>
        /// The window is restored and the tray icon hidden first. Topmost keeps the modal dialog
        /// above other windows.
        /// </summary>
        private void OnClickNavigateIconPreference(object sender, EventArgs e)
        {
            _notifyIcon.Visible = false;
            WindowState = WindowState.Normal;
            Show();
            var preferences = new Preferences() { Topmost = true };
            preferences.ShowDialog();
        }

        /// <summary>
        ///     Exit the application.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnClickExit(object sender, EventArgs e)
        {
            // Environment.Exit ends the process without raising Closing, and Closing is where
            // OnClosing cancels every ordinary close.
            Environment.Exit(0);
        }

        /// <summary>
        ///     Minimize to system tray.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is always cancelled, so the window is hidden and left reachable through the
            // tray icon.
            e.Cancel = true;
            Hide();
            _notifyIcon.Visible = true;
        }

        /// <summary>
        ///     Minimize to system tray when application is closed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClickClose(object sender, EventArgs e)
        {
            // Hide does not raise Closing, so the tray icon is not made visible on this path.
            Hide();
        }

        /// <summary>
        ///     Drag feature
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // DragMove throws when the left button is no longer down, and that case is ignored.
            try { DragMove(); } catch (Exception) { }
        }
        #endregion Protected Methods

        #region Private Methods
        private nint HandleMessages(nint handle, int message, nint wParameter, nint lParameter, ref bool handled)
        {
            try
            {
                var messageString = CommunicationHelper.GetMessage(message, lParameter);
                if (messageString != null)
                {
                    // When no main window exists, the message is returned unhandled.
                    if (Application.Current.MainWindow == null) return System.IntPtr.Zero;
                    if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                        Application.Current.MainWindow.WindowState = WindowState.Normal;
                    // This brings the restored window to the front before the paths are loaded.
                    CommunicationHelper.SetForegroundWindow(new WindowInteropHelper(Application.Current.MainWindow).Handle);
                    // Reverses the '|' join done by the sending copy.
                    string[] args = messageString.Split('|');
                    HandleParameter(args);
                    // Only messages that GetMessage turns into a string are marked handled. All
                    // others continue to WPF's normal processing.
                    handled = true;
                }
                return System.IntPtr.Zero;
            }
            catch
            {
                // On any exception, handled keeps its incoming value.
                return System.IntPtr.Zero;
            }
        }
        private void NotifyIcon_Click(object sender, EventArgs e)
        {
            _notifyIcon.Visible = false;
            WindowState = WindowState.Normal;
            Show();
        }
        /// <summary>
        /// The handle stays zero until Loaded has run.
        /// </summary>
        public static nint WindowHandle { get; private set; }
        private void dataGrid1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender == null) return;
                // A click that lands outside the single selected row clears its selection. With
                // zero or several rows selected, nothing changes.
                if (sender is DataGrid grid && grid.SelectedItems != null && grid.SelectedItems.Count == 1)
                {
                    // There is no container when the row has not been generated, for example when
                    // it is scrolled out under virtualization.
                    if (grid.ItemContainerGenerator.ContainerFromItem(grid.SelectedItem) is not DataGridRow row) return;
                    if (row.IsMouseOver == false)
                    {
                        row.IsSelected = false;
                    }
                }
            }
            catch
            {
                // ignored
            }
        }
        private void SystemTrayVisibility()
        {
            try
            {
                // A maximized window leaves the icon's visibility as it was.
                if (WindowState == WindowState.Minimized)
                {
                    _notifyIcon.Visible = true;
                }
                else if (WindowState == WindowState.Normal)
                {
                    _notifyIcon.Visible = false;
                }
            }
            catch
            {
                // ignored
            }
        }
        private readonly NotifyIcon _notifyIcon;
        /// <summary>
        /// The view model is assigned from DataContext each time HandleParameter runs.
        /// </summary>
        private MainWindowViewModel vm;
        #endregion Private Methods
    }
}
