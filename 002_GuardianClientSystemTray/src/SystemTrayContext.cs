/*
 * Runs the tray icon for the endpoint client. It reads the server address from the pin files,
 * probes that host, and checks that the local client service is running. It then rebuilds the
 * icon's tooltip and context menu from the result. The address and the connection flag live in
 * static properties so the settings form can read them. The form's timer calls StatusChecking
 * again to refresh both the icon and its own labels. Double-clicking the icon or choosing any menu
 * item opens that single shared form.
 */
using Guardian.ClientSystemTray.Properties;
using Guardian.Core.Helpers;
using Guardian.Core.Secrets;
using System;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.Forms.MessageBox;
using Timer = System.Windows.Forms.Timer;

namespace Guardian.ClientSystemTray
{
    public class SystemTrayContext : ApplicationContext
    {
        /// <summary>
        /// One icon and one form serve the whole process, and both StatusChecking and the form act
        /// on these shared instances.
        /// </summary>
        private static NotifyIcon notifyIcon = new NotifyIcon();
        private static frm_systemTray systemTray = new frm_systemTray();
        private static string? _ipAddress;
        private static bool _isConnected;
        /// <summary>
        /// Only StatusChecking writes these, and the form reads them to fill its text box and
        /// status label.
        /// </summary>
        public static string? IPAddress { get => _ipAddress; set => _ipAddress = value; }
        public static bool IsConnected { get => _isConnected; set => _isConnected = value; }



        private int interval = ConfigurationManager.AppSettings["interval"] == null ? 10 : int.Parse(ConfigurationManager.AppSettings["interval"]);

        public SystemTrayContext()
        {
            // The status check is started here but not awaited, so the constructor returns and
            // Application.Run begins while the probe is still pending. The icon becomes visible
            // only when StatusChecking reaches its last line.
            StatusChecking().ConfigureAwait(false);
            notifyIcon.MouseDoubleClick += ShowConfigurations;

        }

        static async Task<bool> IsConnectedToServerService(string ipAddress)
        {
            // An empty or unreachable address stays disconnected, so the tray still
            // offers Edit to fix it. Reachability is probed on a fixed port (8016);
            // after that the local client service must also be running.
            var isConnected = !string.IsNullOrEmpty(ipAddress)
                              && await CheckServerHost(ipAddress);

            // The service is queried only after the host has answered, so an unreachable server
            // never touches the service controller.
            if (isConnected)
            {
                isConnected = IsServiceRunning();
            }

            return isConnected;
        }

        private static bool IsServiceRunning() =>
             ServiceCommandHelper.CheckWindowsServiceStatus("GaldaTroEndpointClient") == ServiceControllerStatus.Running;

        public static async Task<bool> CheckServerHost(string hostUri)
        {
            try
            {
                using var client = new TcpClient();

                var connectTask = client.ConnectAsync(hostUri, 8016);

                await Task.WhenAny(connectTask, Task.Delay(2000)); // 2 s timeout

                client.Close();

                // WhenAny returns when the connect ends or when the delay expires. A connect still
                // pending at that point is not completed, and a refused one is faulted, so both
                // give false.
                return !connectTask.IsFaulted && connectTask.IsCompleted;
            }
            catch (SocketException)
            {
                return false;
            }
        }


        /// <summary>
        /// Handles double-clicks and every menu item. ShowDialog blocks until the form closes, so a
        /// request made while the form is open only brings it to the front.
        /// </summary>
        private static void ShowConfigurations(Object? sender, EventArgs e)
        {
            if (systemTray.Visible)
            {
                systemTray.Focus();
            }
            else
            {
                systemTray.ShowDialog();
            }
        }

        private void Exit(Object sender, EventArgs e)
        {
            notifyIcon.Visible = false;
            Application.Exit();
        }



        // Install-relative paths for the pin files: serverIp.txt is the configured
        // endpoint IP, networkIp.txt is the fallback used when it is empty.
        internal static string InstallDir => AppContext.BaseDirectory;
        internal static string ServerIpPath => Path.Combine(InstallDir, "serverIp.txt");
        internal static string NetworkIpPath => Path.Combine(InstallDir, "networkIp.txt");

        public static async Task StatusChecking()
        {
            Console.WriteLine("checking Status....");
            var ipAddress = string.Empty;

            var status = "Status: Disconnected";
            var label = "No Connection";
            // A new menu is built on each call and replaces the old one at the end, so items never
            // pile up across timer ticks.
            var contextMenu = new ContextMenuStrip();

            // serverIp.txt holds the configured endpoint IP; networkIp.txt is read
            // only when serverIp.txt is missing or empty.
            if (File.Exists(ServerIpPath))
            {
                ipAddress = File.ReadAllText(ServerIpPath).Trim();
            }
            if (string.IsNullOrEmpty(ipAddress) && File.Exists(NetworkIpPath))
            {
                ipAddress = File.ReadAllText(NetworkIpPath).Trim();
            }

            // IPAddress is stored even when the probe fails, so the form shows the address that
            // was tried.
            IPAddress = ipAddress;
            IsConnected = await IsConnectedToServerService(ipAddress);

            if (IsConnected)
            {
                Console.WriteLine("Connected...");
                status = $"Status: Connected";
                contextMenu.Items.Add(status, null, ShowConfigurations).Tag = "Status";
                label = $"Connected to \n " + ipAddress;
                contextMenu.Items.Add(label, null, ShowConfigurations).Tag = "StatusDetails";

            }
            else
            {
                Console.WriteLine("No connection...");
                contextMenu.Items.Add($"{status}"
                    , null, ShowConfigurations).Tag = "Status";
            }

            notifyIcon.Icon = Resources.ve_tray;
            notifyIcon.Text = label;
            notifyIcon.ContextMenuStrip = contextMenu;
            notifyIcon.Visible = true;
        }
    }
}
