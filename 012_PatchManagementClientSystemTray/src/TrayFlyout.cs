using System.Drawing;
using System.Windows.Forms;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Helpers.IPC;
using Patch.Management.Core.Tray;

namespace Patch.Management.ClientSystemTray;

/// <summary>
/// The tray's main window, opened over the notification icon: the link to the PM server with its address
/// editor, the Windows update restart, an administrator's restart request, the backup, and the way to the
/// details window. It follows the host's model and closes when it loses the focus.
/// </summary>
internal sealed class TrayFlyout : Form
{
    const int ContentWidth = 328;
    const int Gap = 8;

    readonly ITrayHost _host;
    readonly Rectangle _anchor;
    readonly TrayFonts _fonts = new();
    readonly Label _title, _connection, _server, _addressError;
    readonly Label _wuTag, _wuText, _rebootTitle, _rebootText, _backupTag, _backupText, _result;
    readonly LinkLabel _change, _details, _console;
    readonly TextBox _address = new() { Width = 180 };
    readonly Button _save, _cancel, _wuRestart, _wuDefer, _rebootNow, _postpone, _openBackup, _dismiss;
    readonly ComboBox _postponeSteps = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    readonly FlowLayoutPanel _editor, _wu, _reboot, _backup;
    /// <summary>A command or a save is running; its buttons wait.</summary>
    bool _busy;
    /// <summary>A prompt of this window's own has the focus: losing it then does not close the window.</summary>
    bool _prompting;

    /// <summary>True until the window is on the screen.</summary>
    public bool Showing { get; private set; } = true;
    public bool WasShown { get; private set; }

    public TrayFlyout(ITrayHost host, Rectangle anchor, bool settings)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _anchor = anchor;
        Text = "Patch Management";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        KeyPreview = true;
        Font = _fonts.Body;

        _title = Caption(_fonts.Title);
        _connection = Caption(null);
        _server = Caption(null);
        _change = Link("Change", OpenEditor);
        _save = Command("Save", Save);
        _cancel = Command("Cancel", CloseEditor);
        _addressError = Caption(null);
        _editor = Section(Row(_address, _save, _cancel), _addressError);

        _wuTag = Caption(_fonts.Strong);
        _wuText = Caption(null);
        _wuRestart = Command("Restart now", () => Wu(WuPipeCommands.RebootNow));
        _wuDefer = Command("Later", () => Wu(WuPipeCommands.Defer));
        _wu = Section(_wuTag, _wuText, Row(_wuRestart, _wuDefer));

        _rebootTitle = Caption(_fonts.Strong);
        _rebootTitle.Text = "Restart requested by your IT administrator";
        _rebootText = Caption(null);
        _rebootNow = Command("Restart now", () => Reboot(RebootPipeCommands.Now));
        _postpone = Command("Postpone", () => Reboot(
            RebootPipeCommands.Postpone + ((_postponeSteps.SelectedItem as Step)?.Minutes ?? 0)));
        _reboot = Section(_rebootTitle, _rebootText, Row(_rebootNow, _postpone, _postponeSteps));

        _backupTag = Caption(_fonts.Strong);
        _backupText = Caption(null);
        _openBackup = Command("Open backup", () => OpenAndClose(_host.OpenBackup));
        _dismiss = Command("Dismiss", _host.DismissNotice);
        _backup = Section(_backupTag, _backupText, Row(_openBackup, _dismiss));

        _result = Caption(null);
        _details = Link("Open details", () => OpenAndClose(_host.OpenDetails));
        _console = Link("Open backup console", () => OpenAndClose(_host.OpenConsole));

        var layout = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Margin = Padding.Empty,
            Padding = new Padding(16, 12, 16, 12)
        };
        layout.Controls.AddRange(new Control[]
        {
            _title, _connection, Row(_server, _change), _editor, _wu, _reboot, _backup, _result,
            Row(_details, _console)
        });
        Controls.Add(layout);

        _editor.Visible = false;
        _host.Changed += HostChanged;
        Apply();
        if (settings) OpenEditor();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Place();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Showing = false;
        WasShown = true;
        Activate();
        if (_editor.Visible) _address.Focus();
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        if (WasShown && !_prompting && !IsDisposed) Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode != Keys.Escape) return;
        if (_editor.Visible) CloseEditor();
        else Close();
        e.Handled = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var border = new Pen(_host.Palette.Stroke);
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _host.Changed -= HostChanged;
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _host.Changed -= HostChanged;
            _fonts.Dispose();
        }
        base.Dispose(disposing);
    }

    void HostChanged(object? sender, EventArgs e)
    {
        if (!IsDisposed) Apply();
    }

    void Apply()
    {
        var model = _host.Model;
        var colours = _host.Palette;
        SuspendLayout();
        BackColor = colours.Page;
        ForeColor = colours.Text;
        _title.Text = Environment.MachineName;
        _connection.Text = model.ConnectionText;
        _connection.ForeColor = model.Connected ? colours.Ok : model.Connecting ? colours.Text2 : colours.Error;
        _server.Text = "PM server: " + (model.ServerAddress.Length > 0 ? model.ServerAddress : "not known");
        _server.ForeColor = colours.Text2;
        _addressError.ForeColor = colours.Error;
        _addressError.Visible = _addressError.Text.Length > 0;

        _wu.Visible = model.Wu.Visible;
        _wuTag.Text = "Windows updates: " + model.Wu.Tag.Text;
        _wuTag.ForeColor = colours.Fore(model.Wu.Tag.Tone);
        Lines(_wuText, model.Wu.HeadlineVisible ? model.Wu.Headline : null, model.Wu.Detail);
        _wuRestart.Visible = model.Wu.CanRestartNow;
        _wuDefer.Visible = model.Wu.CanDefer;

        _reboot.Visible = model.Reboot.Visible;
        _rebootTitle.ForeColor = colours.Warning;
        Lines(_rebootText, model.Reboot.Headline, model.Reboot.Detail);
        _rebootNow.Visible = model.Reboot.CanRestartNow;
        _postpone.Visible = _postponeSteps.Visible = model.Reboot.CanPostpone;
        var steps = model.Reboot.PostponeSteps.Select(minutes => new Step(minutes)).ToArray();
        if (!steps.SequenceEqual(_postponeSteps.Items.Cast<Step>()))
        {
            _postponeSteps.Items.Clear();
            _postponeSteps.Items.AddRange(steps);
            if (steps.Length > 0) _postponeSteps.SelectedIndex = 0;
        }

        _backup.Visible = model.Backup.Visible;
        _backupTag.Text = "Backup: " + model.Backup.Tag.Text;
        _backupTag.ForeColor = colours.Fore(model.Backup.Tag.Tone);
        Lines(_backupText, model.Backup.Headline, model.Backup.Detail);
        _openBackup.Visible = model.Backup.OpenBackup;
        _dismiss.Visible = model.Backup.Notice;
        _console.Visible = model.Backup.OpenConsole;

        _result.ForeColor = colours.Text2;
        _result.Visible = _result.Text.Length > 0;
        foreach (var link in new[] { _change, _details, _console })
            link.LinkColor = link.ActiveLinkColor = link.VisitedLinkColor = colours.Accent;
        _address.BackColor = colours.Surface;
        _address.ForeColor = colours.Text;
        _postponeSteps.BackColor = colours.Surface;
        _postponeSteps.ForeColor = colours.Text;
        foreach (var button in new[] { _save, _cancel, _wuRestart, _wuDefer, _rebootNow, _postpone, _openBackup, _dismiss })
        {
            var primary = button == _save || button == _wuRestart || button == _rebootNow;
            button.BackColor = primary ? colours.Accent : colours.Surface;
            button.ForeColor = primary ? colours.TextOnAccent : colours.Text;
            button.FlatAppearance.BorderColor = primary ? colours.Accent : colours.Stroke;
            button.FlatAppearance.MouseOverBackColor = primary ? colours.Accent : colours.ControlHover;
            button.Enabled = !_busy;
        }
        ResumeLayout(true);
        if (IsHandleCreated) Place();
        Invalidate();
    }

    /// <summary>Puts the window beside the anchor (the icon, else the notification area), inside the screen's working area.</summary>
    void Place()
    {
        var area = Screen.FromRectangle(_anchor).WorkingArea;
        var x = _anchor.Left + _anchor.Width / 2 - Width / 2;
        var y = _anchor.Top - Height - Gap;
        if (y < area.Top) y = _anchor.Bottom + Gap;
        x = Math.Max(area.Left + Gap, Math.Min(x, area.Right - Width - Gap));
        y = Math.Max(area.Top + Gap, Math.Min(y, area.Bottom - Height - Gap));
        Location = new Point(x, y);
    }

    void OpenEditor()
    {
        _address.Text = _host.Model.ServerAddress;
        _addressError.Text = string.Empty;
        _editor.Visible = true;
        AcceptButton = _save;
        Apply();
        _address.Focus();
        _address.SelectAll();
    }

    void CloseEditor()
    {
        _editor.Visible = false;
        AcceptButton = null;
        Apply();
    }

    async void Save()
    {
        if (_busy) return;
        _busy = true;
        _addressError.Text = string.Empty;
        Apply();
        ServerPinResult result;
        // The elevation prompt of a refused save takes the focus from this window.
        _prompting = true;
        try
        {
            result = await _host.SaveServerAddressAsync(_address.Text);
        }
        finally
        {
            _prompting = false;
            _busy = false;
        }
        _host.ShowServerAddressResult(result);
        if (IsDisposed) return;
        var error = TrayFlyoutView.AddressError(result, _host.Elevated);
        if (error is null) CloseEditor();
        else
        {
            _addressError.Text = error;
            Apply();
        }
    }

    void Wu(string action)
    {
        var marker = _host.Model.Wu.Marker;
        if (string.IsNullOrEmpty(marker)) return;
        if (action == WuPipeCommands.RebootNow && !Confirm("Restart Windows now to finish the updates?")) return;
        Run(async () =>
        {
            var answer = await _host.SendWuAsync(action + marker);
            return answer is null ? "The PM service did not answer."
                : !answer.Ok ? "Not done: " + Refusal(answer.Code)
                : action == WuPipeCommands.RebootNow ? "Windows restarts now."
                : "The restart is put off.";
        });
    }

    void Reboot(string request)
    {
        if (request == RebootPipeCommands.Now && !Confirm("Restart this PC now?")) return;
        Run(async () =>
        {
            var answer = await _host.SendRebootAsync(request);
            return answer is null ? "The PM service did not answer."
                : !answer.Ok ? "Not done: " + Refusal(answer.Code)
                : request == RebootPipeCommands.Now || answer.AtUtc is null ? "This PC restarts now."
                : "Restart postponed to " + TrayFlyoutView.At(answer.AtUtc.Value, DateTimeOffset.UtcNow) + ".";
        });
    }

    static string Refusal(string? code) => code switch
    {
        "not_allowed" => "not allowed.",
        "no_request" => "there is no restart request.",
        "postpone_limit" => "no postpones left.",
        "defer_limit" => "the restart cannot be put off again.",
        "stale" => "that restart is no longer pending.",
        "invalid_minutes" => "that is longer than the postpone left.",
        "wu_unavailable" => "Windows updates are not managed here.",
        _ => (code ?? "refused").Replace('_', ' ') + "."
    };

    async void Run(Func<Task<string>> command)
    {
        if (_busy) return;
        _busy = true;
        _result.Text = "Sending...";
        Apply();
        string text;
        try
        {
            text = await command();
        }
        finally
        {
            _busy = false;
        }
        if (IsDisposed) return;
        _result.Text = text;
        Apply();
    }

    bool Confirm(string question)
    {
        _prompting = true;
        try
        {
            return MessageBox.Show(this, question + " Save your work first.", "Patch Management",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
        finally
        {
            _prompting = false;
        }
    }

    /// <summary>Does what opens another window, then closes this one.</summary>
    void OpenAndClose(Action open)
    {
        open();
        Close();
    }

    static void Lines(Label label, string? first, string? second)
    {
        label.Text = string.Join(Environment.NewLine,
            new[] { first, second }.Where(line => !string.IsNullOrEmpty(line)));
        label.Visible = label.Text.Length > 0;
    }

    Label Caption(Font? font) => new()
    {
        AutoSize = true,
        MaximumSize = new Size(ContentWidth, 0),
        Font = font ?? _fonts.Body,
        Margin = new Padding(0, 0, 0, 4)
    };

    static LinkLabel Link(string text, Action click)
    {
        var link = new LinkLabel { Text = text, AutoSize = true, Margin = new Padding(0, 0, 12, 4) };
        link.LinkClicked += (_, _) => click();
        return link;
    }

    static Button Command(string text, Action click)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 4, 8, 4),
            Padding = new Padding(6, 0, 6, 0)
        };
        button.Click += (_, _) => click();
        return button;
    }

    static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
            Margin = Padding.Empty
        };
        row.Controls.AddRange(controls);
        return row;
    }

    static FlowLayoutPanel Section(params Control[] controls)
    {
        var section = Row(controls);
        section.FlowDirection = FlowDirection.TopDown;
        section.Margin = new Padding(0, 10, 0, 0);
        return section;
    }

    /// <summary>A postpone length in the list.</summary>
    sealed class Step(int minutes) : IEquatable<Step>
    {
        public int Minutes { get; } = minutes;

        public bool Equals(Step? other) => other?.Minutes == Minutes;

        public override bool Equals(object? obj) => Equals(obj as Step);

        public override int GetHashCode() => Minutes;

        public override string ToString() => Minutes < 60 ? Minutes + " min"
            : Minutes % 60 == 0 ? Minutes / 60 + (Minutes == 60 ? " hour" : " hours")
            : Minutes / 60 + " h " + Minutes % 60 + " min";
    }
}
