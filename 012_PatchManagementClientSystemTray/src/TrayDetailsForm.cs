/*
 * Shows a details window with the machine name, connection state, server address, Windows update
 * and backup sections, package counts and a per-package table. The constructor builds the controls
 * into a single-column table layout, subscribes to the host's Changed event and fills everything
 * once through Apply. Each later Changed event re-themes the title bar and runs Apply again, which
 * reads the host's model and palette and pushes text, colours and grid rows into the controls.
 * Apply stores each row's tone in the row Tag and reserves left padding in the cells. PaintDot
 * then reads that tone and draws the dot into the padding. The handler is removed on close and
 * again on dispose.
 */
namespace Patch.Management.ClientSystemTray;

using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using WindowsForms = System.Windows.Forms;

// The fly-out carries the summary (connection, server, Windows updates, backup,
// package counts) above a per-package table whose rows lead with a coloured dot.
internal sealed class TrayDetailsForm : WindowsForms.Form
{
    /// <summary>
    /// Supplies the model, palette, Changed event and the server-address action. The constructor
    /// rejects null.
    /// </summary>
    private readonly ITrayHost _host;
    /// <summary>
    /// The form owns these fonts and disposes them in Dispose.
    /// </summary>
    private readonly TrayFonts _fonts = new TrayFonts();
    /// <summary>
    /// The form owns this icon and disposes it only after base.Dispose has torn down the form that
    /// shows it.
    /// </summary>
    private readonly Drawing.Icon _windowIcon = TrayIconFiles.All("pm-app");

    private readonly WindowsForms.Label _title;
    private readonly WindowsForms.Label _connection;
    private readonly WindowsForms.Label _server;
    private readonly WindowsForms.LinkLabel _change;
    private readonly WindowsForms.Label _wu;
    private readonly WindowsForms.Label _backup;
    private readonly WindowsForms.Label _packagesTitle;
    private readonly WindowsForms.DataGridView _grid;

    public TrayDetailsForm(ITrayHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));

        Text = "Patch Management";
        Icon = _windowIcon;
        // Sizes below are given at 96 DPI and scaled by the system DPI. At 144 DPI, for example,
        // 560x520 becomes 840x780.
        AutoScaleMode = WindowsForms.AutoScaleMode.Dpi;
        AutoScaleDimensions = new Drawing.SizeF(96, 96);
        StartPosition = WindowsForms.FormStartPosition.CenterScreen;
        ClientSize = new Drawing.Size(560, 520);
        MinimumSize = new Drawing.Size(420, 360);
        Font = _fonts.Body;

        _title = new WindowsForms.Label
        {
            AutoSize = true,
            Font = _fonts.Title,
            Margin = new WindowsForms.Padding(0, 0, 0, 2)
        };
        _connection = new WindowsForms.Label
        {
            AutoSize = true,
            Margin = new WindowsForms.Padding(0, 0, 0, 2)
        };
        _server = new WindowsForms.Label
        {
            AutoSize = true,
            Margin = new WindowsForms.Padding(0, 0, 8, 10)
        };
        _change = new WindowsForms.LinkLabel
        {
            AutoSize = true,
            Text = "Change",
            Margin = new WindowsForms.Padding(0, 0, 0, 10)
        };
        // The form does not edit the address itself. The click only forwards to the host.
        _change.LinkClicked += (_, _) => _host.OpenServerAddress();
        _wu = new WindowsForms.Label
        {
            AutoSize = true,
            Margin = new WindowsForms.Padding(0, 0, 0, 10)
        };
        _backup = new WindowsForms.Label
        {
            AutoSize = true,
            Margin = new WindowsForms.Padding(0, 0, 0, 10)
        };
        _packagesTitle = new WindowsForms.Label
        {
            AutoSize = true,
            Font = _fonts.Strong,
            Margin = new WindowsForms.Padding(0, 4, 0, 6)
        };

        _grid = new WindowsForms.DataGridView
        {
            Dock = WindowsForms.DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = WindowsForms.DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BorderStyle = WindowsForms.BorderStyle.None,
            CellBorderStyle = WindowsForms.DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = WindowsForms.DataGridViewHeaderBorderStyle.None,
            // Themed headers: dark mode must not flip the column caps white-on-white.
            EnableHeadersVisualStyles = false,
            AutoSizeRowsMode = WindowsForms.DataGridViewAutoSizeRowsMode.None,
            ColumnHeadersHeightSizeMode = WindowsForms.DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            AccessibleName = "Packages"
        };
        _grid.Columns.Add(new WindowsForms.DataGridViewTextBoxColumn
        {
            Name = "Package",
            HeaderText = "Package",
            AutoSizeMode = WindowsForms.DataGridViewAutoSizeColumnMode.Fill,
            SortMode = WindowsForms.DataGridViewColumnSortMode.NotSortable
        });
        _grid.Columns.Add(new WindowsForms.DataGridViewTextBoxColumn
        {
            Name = "Status",
            HeaderText = "Status",
            AutoSizeMode = WindowsForms.DataGridViewAutoSizeColumnMode.AllCells,
            SortMode = WindowsForms.DataGridViewColumnSortMode.NotSortable
        });
        // Custom painting for the Package column, where the status dot is drawn.
        _grid.CellPainting += PaintDot;

        // Server address and its Change link share one row.
        var serverRow = new WindowsForms.FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = WindowsForms.Padding.Empty,
            Padding = WindowsForms.Padding.Empty
        };
        serverRow.Controls.Add(_server);
        serverRow.Controls.Add(_change);

        var layout = new WindowsForms.TableLayoutPanel
        {
            Dock = WindowsForms.DockStyle.Fill,
            ColumnCount = 1,
            Padding = new WindowsForms.Padding(16)
        };
        layout.ColumnStyles.Add(new WindowsForms.ColumnStyle(WindowsForms.SizeType.Percent, 100));

        // The array order is the on-screen order. Each control gets its own AutoSize row in the
        // single column, filled top to bottom.
        WindowsForms.Control[] rows =
        [
            _title, _connection, serverRow, _wu, _backup, _packagesTitle
        ];
        foreach (WindowsForms.Control row in rows)
        {
            layout.RowStyles.Add(new WindowsForms.RowStyle(WindowsForms.SizeType.AutoSize));
            layout.Controls.Add(row);
        }
        // The package table takes whatever height the summary rows leave.
        layout.RowStyles.Add(new WindowsForms.RowStyle(WindowsForms.SizeType.Percent, 100));
        // Lands in the seventh row, the only percent-sized row.
        layout.Controls.Add(_grid);

        Controls.Add(layout);

        // Apply runs once here so the window is filled before the first Changed event.
        _host.Changed += HostChanged;
        Apply();
    }

    // The title bar belongs to the same GDI handle, so it follows the theme too.
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Uses the palette's dark flag at handle creation. HostChanged repeats this whenever the
        // theme may have changed.
        TrayNative.DarkTitleBar(Handle, _host.Palette.Dark);
    }

    protected override void OnFormClosed(WindowsForms.FormClosedEventArgs e)
    {
        // The host outlives every form; never leave it holding a dead handler.
        _host.Changed -= HostChanged;
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Also unsubscribes here, which covers a form disposed without ever being closed.
            _host.Changed -= HostChanged;
            _fonts.Dispose();
        }
        base.Dispose(disposing);
        if (disposing)
        {
            _windowIcon.Dispose();
        }
    }

    private void HostChanged(object? sender, EventArgs e)
    {
        // The host can raise Changed after this form is gone, so a disposed form ignores it.
        if (IsDisposed)
        {
            return;
        }

        // Reading Handle would force a handle into existence. The title bar is only re-themed once
        // a real window exists.
        if (IsHandleCreated)
        {
            TrayNative.DarkTitleBar(Handle, _host.Palette.Dark);
        }

        Apply();
    }

    private void Apply()
    {
        // Model and palette are read once, so one pass uses a single model and palette throughout.
        Core.Tray.TrayFlyoutModel model = _host.Model;
        TrayPalette colours = _host.Palette;

        // Paired with ResumeLayout(true) at the end, so every label change triggers a single
        // layout pass.
        SuspendLayout();
        BackColor = colours.Page;
        ForeColor = colours.Text;

        _title.Text = Environment.MachineName;
        _connection.Text = model.ConnectionText;
        // Connected wins over Connecting. Neither flag set shows the error colour.
        _connection.ForeColor = model.Connected ? colours.Ok
                              : model.Connecting ? colours.Text2
                              : colours.Error;
        // An empty address reads "PM server: not known".
        _server.Text = "PM server: " + (model.ServerAddress.Length > 0 ? model.ServerAddress : "not known");
        _server.ForeColor = colours.Text2;
        _change.LinkColor = _change.ActiveLinkColor = colours.Accent;
        _change.VisitedLinkColor = colours.Accent;

        _wu.Visible = model.Wu.Visible;
        // The Windows updates headline is dropped when the model hides it. Backup always passes
        // its headline, and Section skips it only if it is empty.
        _wu.Text = Section(
            "Windows updates", model.Wu.Tag.Text,
            model.Wu.HeadlineVisible ? model.Wu.Headline : null,
            model.Wu.Detail);
        _backup.Visible = model.Backup.Visible;
        _backup.Text = Section(
            "Backup", model.Backup.Tag.Text,
            model.Backup.Headline, model.Backup.Detail);
        _packagesTitle.Text = $"Packages: {model.Packages.Installed} installed, "
                            + $"{model.Packages.Pending} pending, {model.Packages.Failed} failed";

        // Long section text wraps inside the window instead of widening it.
        int width = Math.Max(200, ClientSize.Width - 40);
        // A height of 0 leaves height unlimited. The width is the client width minus 40 with a
        // floor of 200, e.g. 560 gives 520 and 220 gives 200.
        _wu.MaximumSize = _backup.MaximumSize = new Drawing.Size(width, 0);

        _grid.BackgroundColor = colours.Surface;
        _grid.GridColor = colours.Stroke;
        _grid.DefaultCellStyle.BackColor = colours.Surface;
        _grid.DefaultCellStyle.ForeColor = colours.Text;
        _grid.DefaultCellStyle.SelectionBackColor = colours.ControlHover;
        _grid.DefaultCellStyle.SelectionForeColor = colours.Text;
        // Room on the left of every row for the status dot.
        _grid.DefaultCellStyle.Padding = new WindowsForms.Padding(20, 0, 0, 0);
        // The Status column never gets a dot, so it overrides the wide left padding with a narrow
        // one.
        _grid.Columns[1].DefaultCellStyle.Padding = new WindowsForms.Padding(6, 0, 6, 0);
        _grid.Columns[1].DefaultCellStyle.ForeColor = colours.Text2;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = colours.Sunken;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = colours.Text2;
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = colours.Sunken;
        _grid.ColumnHeadersDefaultCellStyle.Font = _fonts.Small;

        IReadOnlyList<Core.Tray.TrayPackageRow> packages = model.Packages.Rows;
        // Rows are rebuilt only when the count changes. Otherwise the existing rows are reused and
        // updated in place.
        if (_grid.Rows.Count != packages.Count)
        {
            _grid.Rows.Clear();
            if (packages.Count > 0)
            {
                // Add(count) creates that many empty rows. It is skipped for zero because the
                // count must be positive.
                _grid.Rows.Add(packages.Count);
            }
        }

        for (int index = 0; index < packages.Count; index++)
        {
            WindowsForms.DataGridViewRow row = _grid.Rows[index];
            // Static Equals copes with a null cell value. Cells are written only when the value
            // differs, so unchanged rows are not redrawn.
            if (!Equals(row.Cells[0].Value, packages[index].Name))
            {
                row.Cells[0].Value = packages[index].Name;
            }
            if (!Equals(row.Cells[1].Value, packages[index].Status))
            {
                row.Cells[1].Value = packages[index].Status;
            }
            // Read back by PaintDot to pick the dot colour.
            row.Tag = packages[index].Tone;
        }

        ResumeLayout(true);
        // A changed tone alters no cell value, so the grid is repainted explicitly to redraw the
        // dots.
        _grid.Invalidate();
    }

    /// <summary>
    /// Builds a section label. For example ("Backup", "OK", null, "Last run failed") gives "Backup:
    /// OK" and "Last run failed" on the next line. A null or empty headline or detail adds no line.
    /// </summary>
    private static string Section(
        string name,
        string tag,
        string? headline,
        string? detail)
    {
        string text = $"{name}: {tag}";
        if (!string.IsNullOrEmpty(headline))
        {
            text += Environment.NewLine + headline;
        }
        if (!string.IsNullOrEmpty(detail))
        {
            text += Environment.NewLine + detail;
        }
        return text;
    }

    // Paints the package cell as usual, then a dot in the row's tone in its left padding.
    private void PaintDot(object? sender, WindowsForms.DataGridViewCellPaintingEventArgs e)
    {
        // Header cells (row -1) and the Status column keep the grid's default painting.
        if (e.RowIndex < 0 || e.ColumnIndex != 0 || e.Graphics is null)
        {
            return;
        }

        // Draws background, text and selection first, so the dot sits on top of them.
        e.Paint(e.CellBounds, WindowsForms.DataGridViewPaintParts.All);

        // A row without a tone in its Tag gets the default tone.
        Core.Tray.TrayTone tone = _grid.Rows[e.RowIndex].Tag is Core.Tray.TrayTone rowTone ? rowTone : default;
        // The dot is a third of the row height, at least 6. A 30-pixel row gives 10, centred with
        // (30 - 10) / 2 = 10 above it.
        int size = Math.Max(6, e.CellBounds.Height / 3);
        var dot = new Drawing.Rectangle(
            e.CellBounds.Left + 6,
            e.CellBounds.Top + (e.CellBounds.Height - size) / 2,
            size,
            size);

        // The Graphics is shared with the rest of the grid paint, so its smoothing mode is
        // restored afterwards.
        Drawing2D.SmoothingMode previous = e.Graphics.SmoothingMode;
        e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        using (var brush = new Drawing.SolidBrush(_host.Palette.Fore(tone)))
        {
            e.Graphics.FillEllipse(brush, dot);
        }
        e.Graphics.SmoothingMode = previous;
        // Stops the grid's own painting of this cell, which would otherwise paint over the dot.
        e.Handled = true;
    }
}
