using System;
using System.Windows.Forms;
using Guardian.Core.Secrets;
using Guardian.ClientSystemTray.Properties;
using Guardian.Core.Helpers;
using Microsoft.Win32;
using System.Net.Sockets;
using System.ServiceProcess;

namespace Guardian.ClientSystemTray
{
    class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Privileged path run by the elevated child:
            // `Guardian.ClientSystemTray.exe --save-server-ip <address>`
            // writes the address to serverIp.txt and returns its exit code.
            var saveAddress = ServerPinFiles.AddressToSave(args);
            // Only the elevated child gets here. Exit code 3 means access was denied, and the tray
            // maps that code to the administrator-rights message.
            if (saveAddress != null)
            {
                try
                {
                    return ServerPinFiles.Write(AppContext.BaseDirectory, saveAddress);
                }
                catch (UnauthorizedAccessException)
                {
                    return ServerPinFiles.WriteFailed;
                }
            }

            var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
            var regKeyAppRoot = baseKey.OpenSubKey(@"Software\GaldaTro\Guardian", true)
                              ?? baseKey.CreateSubKey(@"Software\GaldaTro\Guardian");


            // If another tray process is already running, exit instead of opening a second tray icon.
            var currentInstance = System.Diagnostics.Process.GetCurrentProcess();
            // A missing value converts to 0, and 0 is treated as "no stored instance".
            var storedProcessId = Convert.ToInt32(regKeyAppRoot?.GetValue("TrayAgentProcessId"));

            // The stored id can be left behind by a tray that crashed before its cleanup ran. So a
            // stale id only blocks startup when a live process with the same name still holds it.
            if (storedProcessId != 0 &&
                storedProcessId != currentInstance.Id &&
                IsTrayInstanceRunning(storedProcessId, currentInstance.ProcessName))
            {
                Application.Exit();
                return 0;
            }

            // The id is stored as a string; Convert.ToInt32 above parses it back on the next
            // start.
            regKeyAppRoot?.SetValue("TrayAgentProcessId", currentInstance.Id.ToString(), RegistryValueKind.String);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SystemTrayContext());
            // This runs only after the message loop ends. If the process is killed it does not
            // run, and the PID check above covers that case.
            regKeyAppRoot?.DeleteValue("TrayAgentProcessId", false);
            return 0;
        }

        /// <summary>
        /// Returns false when no process has that id (ArgumentException) or the process has already
        /// exited (InvalidOperationException).
        /// </summary>
        static bool IsTrayInstanceRunning(int storedProcessId, string currentProcessName)
        {
            try
            {
                using var process = System.Diagnostics.Process.GetProcessById(storedProcessId);

                // Also guard against PID reuse. If Windows has assigned this PID to an
                // unrelated process, treat the old tray as gone and reset the stored ID.
                return string.Equals(
                    process.ProcessName,
                    currentProcessName,
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

}
