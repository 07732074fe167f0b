/*
 * Settings window opened from the tray icon. It shows the server address and connection state held
 * by SystemTrayContext and lets the user switch the address box into edit mode and save a new
 * address. The Edit/Save button caption acts as the mode flag, and while editing the five-second
 * timer is stopped. Saving normalises and validates the address and writes serverIp.txt directly.
 * If access is denied, it relaunches this executable elevated; Program.Main writes the file and
 * reports the result as its exit code. Each refresh reruns StatusChecking, then repaints the label
 * and, outside edit mode, the address box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Guardian.ClientSystemTray.Properties;
using Guardian.Core.Secrets;

namespace Guardian.ClientSystemTray
{
    public partial class frm_systemTray : Form
    {
        public frm_systemTray()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the controls from the shared state. The empty catch means any failure leaves the
        /// designer defaults, including the red "No connection" text, on screen.
        /// </summary>
        private void SystemTray_Load(object sender, EventArgs e)
        {
            try
            {
                txt_ipAddress.Text = SystemTrayContext.IPAddress;

                if (SystemTrayContext.IsConnected)
                {
                    lbl_StatusConnection.Text = "Connected";
                    lbl_StatusConnection.ForeColor = Color.Green;
                }
                else
                {
                    lbl_StatusConnection.Text = "No Connection";
                    lbl_StatusConnection.ForeColor = Color.Red;
                }
                // This replaces the designer title and icon at load time.
                this.Text = "Endpoint Client System Tray";
                this.Icon = Resources.ve_tray;
            }
            catch { }

        }



        /// <summary>
        /// Closing discards any unsaved edit. The box goes back to the stored address and becomes
        /// read-only, the button reads Edit again, and the timer restarts, so the next opening
        /// starts in view mode.
        /// </summary>
        private void SystemTray_FormClosing(object? sender, FormClosingEventArgs e)
        {
            try
            {
                txt_ipAddress.Text = SystemTrayContext.IPAddress;
                txt_ipAddress.ReadOnly = true;
                btn_EditSave.Text = "Edit";
                guardianTimer.Enabled = true;
            }
            catch { }
        }

        private void btn_EditSave_Click(object sender, EventArgs e)
        {
            try
            {
                // The caption is the only record of the mode, so "Edit" and "Save" must stay
                // matched here, in the designer and in FormClosing.
                if (btn_EditSave.Text == "Save")
                {
                    // Validate the normalised form (leading zeros stripped), so an address
                    // like 008.050.016.031 is accepted and saved as 8.50.16.31.
                    if (ServerPinFiles.IsValidIPv4(ServerPinFiles.Normalize(txt_ipAddress.Text)))
                    {
                        txt_ipAddress.ReadOnly = true;
                        btn_EditSave.Text = "Edit";

                        SaveIpAddress(txt_ipAddress.Text);
                    }
                    else
                    {
                        // On a bad address the box stays editable and the button stays Save so the
                        // user can correct it. The timer still restarts below, and because the
                        // refresh rewrites the box only when it is read-only, the typed text is
                        // kept.
                        MessageBox.Show($"Invalid Ip address format '{txt_ipAddress.Text}'", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        txt_ipAddress.Focus();
                    }
                    guardianTimer.Enabled = true;
                    SystemTrayContext.IsConnected = false;
                    RefreshStatus(forceCheck: true).ConfigureAwait(false);
                }
                else
                {
                    // Entering edit mode stops the timer and unlocks the box, so periodic
                    // refreshes neither run nor overwrite what the user types.
                    guardianTimer.Enabled = false;
                    txt_ipAddress.ReadOnly = false;
                    btn_EditSave.Text = "Save";
                }

            }
            catch { }
        }

        private void SaveIpAddress(string newText)
        {
            // Canonicalise once (strip leading zeros) before saving to serverIp.txt.
            newText = ServerPinFiles.Normalize(newText);

            // detail is filled with a reason for the user only when the returned code is not
            // Saved.
            var exitCode = SaveIpAddressElevatedWhenNeeded(newText, out var detail);

            if (exitCode == ServerPinFiles.Saved)
            {
                MessageBox.Show($"Ip address successfully modified to {newText}", "", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show($"The ip address was not saved: {detail}", "", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Returns 0 on success or a stable non-zero code when the serverIp.txt write failed.
        /// The address has already been validated by the caller.
        /// </summary>
        private static int SaveIpAddressElevatedWhenNeeded(string address, out string? detail)
        {
            detail = null;

            // Try the direct write first; the install folder may be admin-protected.
            try
            {
                // A non-Saved result from the direct write is returned at once. Only an
                // UnauthorizedAccessException moves on to the elevated attempt.
                var code = ServerPinFiles.Write(SystemTrayContext.InstallDir, address);
                if (code != ServerPinFiles.Saved)
                {
                    detail = $"could not write {SystemTrayContext.ServerIpPath}.";
                }
                return code;
            }
            catch (UnauthorizedAccessException)
            {
                // Fall through to the elevated child below.
            }

            // Re-run this executable elevated to write the file.
            try
            {
                // Shell execution with the runas verb makes Windows show a UAC prompt. The child
                // is this same executable; Program.Main sees the save argument, writes the file,
                // and exits with Saved or WriteFailed without opening a tray.
                var startInfo = new ProcessStartInfo
                {
                    FileName = Environment.ProcessPath!,
                    Arguments = $"{ServerPinFiles.SaveArgument} {address}",
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = SystemTrayContext.InstallDir,
                };

                using var process = Process.Start(startInfo);
                if (process == null)
                {
                    detail = "the elevated save could not be started.";
                    return ServerPinFiles.WriteFailed;
                }

                // This waits on the UI thread, so the form stops responding until the elevated
                // child exits.
                process.WaitForExit();
                // WriteFailed from the child means access was denied even with elevation. Any
                // other non-Saved code is reported with its number.
                if (process.ExitCode == ServerPinFiles.WriteFailed)
                {
                    detail = $"it needs administrator rights to write {SystemTrayContext.ServerIpPath}. " +
                             "Sign in as an administrator, or run the tray as administrator.";
                }
                else if (process.ExitCode != ServerPinFiles.Saved)
                {
                    detail = $"could not write {SystemTrayContext.ServerIpPath} (exit code {process.ExitCode}).";
                }
                return process.ExitCode;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // The user dismissed the UAC prompt (ERROR_CANCELLED).
                detail = "it needs administrator rights, and the request was cancelled.";
                return ServerPinFiles.WriteFailed;
            }
            catch (Exception ex)
            {
                // Any other failure to start the child, such as a missing ProcessPath, ends up
                // here as WriteFailed.
                detail = $"it needs administrator rights, and the elevated save failed: {ex.Message}";
                return ServerPinFiles.WriteFailed;
            }
        }


        /// <summary>
        /// Fires every 5000 ms, as set in the designer. The refresh is started without waiting, so
        /// the text copied below still holds the previous check's address.
        /// </summary>
        private void guardianTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                RefreshStatus(forceCheck: false).ConfigureAwait(false);

                if (txt_ipAddress.ReadOnly)
                {
                    txt_ipAddress.Text = SystemTrayContext.IPAddress;
                }
            }
            catch { }
        }

        /// <summary>
        /// Reruns the tray's status check, which also rebuilds the icon's menu, then copies the
        /// result into the form. Exceptions are swallowed, so a failed check leaves the previous
        /// label showing.
        /// </summary>
        async Task RefreshStatus(bool forceCheck)
        {
            try
            {
                await SystemTrayContext.StatusChecking();

                if (SystemTrayContext.IsConnected)
                {
                    lbl_StatusConnection.Text = "Connected";
                    lbl_StatusConnection.ForeColor = Color.Green;

                }
                else
                {
                    lbl_StatusConnection.Text = "No Connection";
                    lbl_StatusConnection.ForeColor = Color.Red;
                }

                if (txt_ipAddress.ReadOnly)
                {
                    txt_ipAddress.Text = SystemTrayContext.IPAddress;
                }
            }
            catch { }

        }
    }
}
