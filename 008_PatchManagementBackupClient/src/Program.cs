using System.Security.Principal;
using System.Threading;

namespace Patch.Management.BackupClient;

/// <summary>
/// Entry point and single-instance discipline for the backup client.
///
/// Two session-local names keep the tray process singular: a mutex makes every
/// launch after the first hand over to it and exit, and a named event lets that
/// exiting launch ask the running one to come to the foreground.
/// </summary>
public static class Program
{
    // One tray process per session: the second launch is a "show the window"
    // request, not a second queue of work.
    internal const string InstanceName = @"Local\Albetro.PatchManagement.BackupClient";

    internal const string ShowEventName = @"Local\Albetro.PatchManagement.BackupClient.Show";

    [STAThread]
    public static int Main()
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetColorMode(SystemColorMode.System);

        // The client runs at the user's own level; an elevated start is refused.
        if (IsElevated())
        {
            MessageBox.Show(
                "PM Backup runs at your own user level. Open it from the Patch Management icon in the notification area.",
                WinFormsDialogs.Brand, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 3;
        }

        Mutex mutex;
        EventWaitHandle showEvent;
        try
        {
            mutex = new Mutex(initiallyOwned: true, InstanceName, out bool createdNew);
            showEvent = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, ShowEventName);
            if (!createdNew)
            {
                // Another instance owns the tray. Ask it to show up and leave
                // this launch empty-handed.
                showEvent.Set();
                showEvent.Dispose();
                mutex.Dispose();
                return 0;
            }
        }
        catch (Exception fault) when (fault is UnauthorizedAccessException
                                         or WaitHandleCannotBeOpenedException
                                         or IOException)
        {
            // Another program in this session holds the instance name; refuse
            // to start.
            MessageBox.Show(
                "PM Backup does not start: another program in this session holds its name.",
                WinFormsDialogs.Brand, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }

        using (mutex)
        using (showEvent)
        {
            try
            {
                using var form = new MainForm();
                var watcher = ThreadPool.RegisterWaitForSingleObject(
                    showEvent,
                    (_, _) =>
                    {
                        if (form.IsDisposed || !form.IsHandleCreated)
                        {
                            return;
                        }

                        try
                        {
                            form.BeginInvoke(form.BringUp);
                        }
                        catch (InvalidOperationException)
                        {
                            // The form is closing; there is nothing to show.
                        }
                    },
                    state: null,
                    millisecondsTimeOutInterval: Timeout.Infinite,
                    executeOnlyOnce: false);

                try
                {
                    Application.Run(form);
                }
                finally
                {
                    watcher.Unregister(null);
                }

                return 0;
            }
            catch (Exception fault)
            {
                MessageBox.Show(
                    $"PM Backup could not start ({fault.GetType().Name}).",
                    WinFormsDialogs.Brand, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }

    internal static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception fault) when (fault is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // When the identity cannot be read, treat it as elevated: a client
            // that cannot prove it is unelevated must not start as if it were.
            return true;
        }
    }
}
