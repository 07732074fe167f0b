using Patch.Management.BackupConsole.ViewModels;

namespace Patch.Management.BackupClient;

/// <summary>
/// The console's questions, asked through small modal dialogs.
/// </summary>
internal sealed class WinFormsDialogs : IConsoleDialogs
{
    private readonly Func<IWin32Window?> _owner;

    public WinFormsDialogs(Func<IWin32Window?> owner) => _owner = owner;

    internal static string Brand => "Albetro Patch Management";

    public bool Confirm(string title, string body, string confirmText, bool danger = false)
    {
        var choice = Choose(title, body,
        [
            new DialogOption("yes", confirmText, Accent: !danger, Danger: danger),
        ]);
        return choice is "yes";
    }

    public string? Choose(string title, string body, IReadOnlyList<DialogOption> options)
    {
        using var dialog = Dialog(title);
        var message = new Label
        {
            Text = body,
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            Margin = new Padding(0, 0, 0, 12),
        };

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            WrapContents = false,
        };

        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.Add(cancel);

        string? chosen = null;
        foreach (var option in options.Reverse())
        {
            var button = new Button
            {
                Text = option.Text,
                AutoSize = true,
                DialogResult = DialogResult.OK,
            };
            if (option.Accent)
            {
                button.Font = new Font(button.Font, FontStyle.Bold);
            }

            button.Click += (_, _) => chosen = option.Key;
            buttons.Controls.Add(button);
        }

        dialog.CancelButton = cancel;
        dialog.AcceptButton = null;
        Layout(dialog, message, buttons);
        cancel.Select();

        return dialog.ShowDialog(_owner()) == DialogResult.OK ? chosen : null;
    }

    public string? AskReason(string title, string body, string confirmText, bool required, bool danger = false)
    {
        // No reason text is collected: confirming gives an empty reason.
        return Confirm(title, body, confirmText, danger) ? string.Empty : null;
    }

    public void ShowRecoveryCode(string title, string code) =>
        throw new NotSupportedException("PM Backup has no recovery code.");

    public CloudLimits? EditCloudLimits(CloudLimits current) =>
        throw new NotSupportedException("PM Backup has no cloud limits.");

    private static Form Dialog(string title) => new()
    {
        Text = title,
        FormBorderStyle = FormBorderStyle.FixedDialog,
        StartPosition = FormStartPosition.CenterParent,
        MinimizeBox = false,
        MaximizeBox = false,
        ShowInTaskbar = false,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(16),
        Font = SystemFonts.MessageBoxFont,
    };

    private static void Layout(Form form, Control text, Control buttons)
    {
        var panel = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 2,
            AutoSize = true,
            Dock = DockStyle.Fill,
        };
        panel.Controls.Add(text, 0, 0);
        panel.Controls.Add(buttons, 0, 1);
        form.Controls.Add(panel);
    }
}
