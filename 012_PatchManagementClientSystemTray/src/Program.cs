using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Helpers.Registry;

namespace Patch.Management.ClientSystemTray;

internal class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The elevated helper started by SaveElevated re-enters here, writes the server address
        // and exits with a result code, without touching the single-instance record or showing any
        // UI.
        if (ServerPinElevatedSave.Requested(args))
            return ServerPinElevatedSave.Run(args, new RegistryHelper(), @"SOFTWARE\Albetro\PatchManagement\Config");

        using var userKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default);
        var key = userKey.OpenSubKey(@"Software\Albetro\Patch Management", true)
                  ?? userKey.CreateSubKey(@"Software\Albetro\Patch Management");
        // A missing value converts to 0. The id is stored as a string, and Convert parses it back.
        var pid = Convert.ToInt32(key?.GetValue("TrayAgentProcessId"));
        // Another live process with the recorded id and the same name means an agent already runs
        // for this user, so this one quits. An id reused by an unrelated process is ignored, and
        // the record is overwritten below.
        var self = System.Diagnostics.Process.GetCurrentProcess();
        if (pid != 0 && pid != self.Id && System.Diagnostics.Process.GetProcesses().Count(p =>
                p.Id == pid && p.ProcessName == self.ProcessName) > 0)
        {
            key?.Dispose();
            userKey.Dispose();
            System.Windows.Forms.Application.Exit();
            return 0;
        }
        // Recorded before the message loop starts, so a second launch sees it straight away.
        key?.SetValue("TrayAgentProcessId", self.Id.ToString(),
            Microsoft.Win32.RegistryValueKind.String);
        key?.Dispose();
        userKey.Dispose();

        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.Run(new SystemTrayContext());
        return 0;
    }
}
