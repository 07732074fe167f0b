/*
 * A Windows Forms window that shows the signed-in person's own backup, built on a ShellViewModel
 * and its pages. Build lays the controls out once and Wire connects control events to view-model
 * commands and view-model change events to QueueRender. QueueRender folds bursts of changes into
 * one Render posted to the UI thread. Render picks up swapped pages, hands each new status report
 * to the files page, then redraws every part with _rendering set so that selection events raised
 * by the redraw are not sent back. A five-second timer asks the shell to tick, and the results
 * come back through the same change events.
 */
using System.Collections.Specialized;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Reflection;
using System.Windows.Input;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;
using Patch.Management.BackupConsole.ViewModels;
using Patch.Management.Core.Backup;
using TreeNode = Patch.Management.BackupConsole.ViewModels.TreeNode;

namespace Patch.Management.BackupClient;

/// <summary>
/// In-session console window on Windows.
///
/// Classic Windows Forms, showing the signed-in user's backup. One page:
/// the state, a line of facts, short notes, the actions and a pause
/// button, and two tabs for the two things people do: files and
/// restores. The page refreshes on a five-second tick while the window
/// is visible and not minimised.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Source of everything shown: pages, bands, restores, notices and the foot text are all read
    /// from here on each render.
    /// </summary>
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Windows Forms timer, so Tick runs on the UI thread; 5000 ms is the five-second refresh.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 5000 };

    /// <summary>
    /// Taken from the shell's current page in the constructor and replaced by HookFiles when the
    /// shell hands over a different files page; it stays null only if no files page has been seen
    /// yet.
    /// </summary>
    private MyFilesPageViewModel? _files;
    private RestoresPageViewModel? _restores;
    /// <summary>
    /// Set only by HookExplorer, and only to a non-null instance that differs from the current one;
    /// rendering and the file buttons read just this one.
    /// </summary>
    private ExplorerViewModel? _explorer;

    /// <summary>
    /// True while RenderAll runs, so that selection-changed handlers fired by refilling lists or
    /// setting SelectedItem do not write back into the explorer.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Set while a render is posted or running, so further change events in that time return early
    /// instead of posting more renders.
    /// </summary>
    private bool _renderQueued;

    private readonly Label _state = new()
    {
        AutoSize = true,
        Font = new Font(SystemFonts.MessageBoxFont!.FontFamily, 11F, FontStyle.Bold),
        Padding = new Padding(0, 0, 0, 2)
    };

    /// <summary>
    /// MaximumSize height 0 lets the label wrap at 760 pixels and grow downward as needed.
    /// </summary>
    private readonly Label _facts = new() { AutoSize = true, MaximumSize = new Size(760, 0) };
    private readonly Label _notes = new()
    {
        AutoSize = true,
        MaximumSize = new Size(760, 0),
        ForeColor = SystemColors.GrayText
    };

    private readonly Button _backUpNow = new() { Text = "Back up now", AutoSize = true };
    private readonly Button _pause = new() { Text = "Pause ▾", AutoSize = true };
    private readonly Button _resume = new() { Text = "Resume", AutoSize = true };
    private readonly Button _refresh = new() { Text = "Refresh", AutoSize = true };
    private readonly ContextMenuStrip _pauseMenu = new();
    /// <summary>
    /// Height 0 hides the band without removing it; RenderBand sets 34 when there is a band to
    /// show.
    /// </summary>
    private readonly Panel _bandPanel = new()
    {
        Dock = DockStyle.Top,
        Height = 0,
        Padding = new Padding(10, 6, 10, 6)
    };
    private readonly Label _band = new()
    {
        Dock = DockStyle.Fill,
        AutoEllipsis = true,
        TextAlign = ContentAlignment.MiddleLeft
    };
    /// <summary>
    /// RenderBand stores the band's command in Tag, and the click handler runs it from there.
    /// </summary>
    private readonly Button _bandAction = new()
    {
        Dock = DockStyle.Right,
        AutoSize = true,
        Visible = false
    };

    /// <summary>
    /// FixedPanel keeps the folder sidebar's width when the window is resized; the inner split
    /// keeps the version pane's width instead.
    /// </summary>
    private readonly SplitContainer _outer = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
    private readonly SplitContainer _inner = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2 };
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly TabPage _filesTab = new("My files");
    private readonly TabPage _restoresTab = new("Restores");

    // One list box renders the whole tree; Format indents each row by its
    // depth on top of the chevron the view model carries.
    private readonly ListBox _tree = new()
    {
        Dock = DockStyle.Fill,
        IntegralHeight = false,
        BorderStyle = BorderStyle.None,
        FormattingEnabled = true
    };
    private readonly Label _crumb = new()
    {
        Dock = DockStyle.Top,
        Height = 24,
        AutoEllipsis = true,
        TextAlign = ContentAlignment.MiddleLeft
    };
    /// <summary>
    /// Height 0 collapses the note until the explorer reports an error.
    /// </summary>
    private readonly Label _explorerNote = new()
    {
        Dock = DockStyle.Top,
        Height = 0,
        ForeColor = Colour(Tone.Error),
        AutoEllipsis = true
    };

    /// <summary>
    /// Column titles and widths come in pairs, so each list is built by the List helper below.
    /// </summary>
    private readonly ListView _entries = List(
        "Name", 260,
        "Size", 90,
        "Modified", 150,
        "State", 140);

    /// <summary>
    /// Shares the list pane with _entries; both are docked to fill, and the explorer's flags decide
    /// which one is visible.
    /// </summary>
    private readonly ListView _deleted = List(
        "Name", 220,
        "Folder", 220,
        "Deleted", 150,
        "Size", 90);

    private readonly ListView _versions = List(
        "Version", 140,
        "Where", 110,
        "Backed up", 200);

    private readonly Button _up = new() { Text = "Up", AutoSize = true };
    private readonly Button _exclude = new() { Text = "Leave out of backup", AutoSize = true };
    private readonly Button _include = new() { Text = "Back up again", AutoSize = true };
    private readonly Button _restoreCopy = new() { Text = "Restore a copy", AutoSize = true };
    private readonly Button _replace = new() { Text = "Replace", AutoSize = true };
    private readonly Button _restoreDeleted = new() { Text = "Restore", AutoSize = true };

    private readonly Label _fileTitle = new()
    {
        Dock = DockStyle.Top,
        Height = 22,
        Font = new Font(SystemFonts.MessageBoxFont!, FontStyle.Bold),
        AutoEllipsis = true
    };
    private readonly Label _fileHint = new()
    {
        Dock = DockStyle.Bottom,
        Height = 36,
        ForeColor = SystemColors.GrayText
    };

    private readonly ListView _restoreList = List(
        "File", 220,
        "State", 130,
        "Details", 420);

    private readonly ListView _noticeList = List(
        "From", 260,
        "State", 130,
        "Reason", 330);

    private readonly Button _ack = new() { Text = "Mark as read", AutoSize = true };
    /// <summary>
    /// Spring lets the label take all the width left in the status strip.
    /// </summary>
    private readonly ToolStripStatusLabel _foot = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Shown in place of the tabs when the site is unlicensed; RenderLicense keeps exactly one of
    /// the two visible.
    /// </summary>
    private readonly Label _unlicensed = new()
    {
        Dock = DockStyle.Fill,
        Visible = false,
        TextAlign = ContentAlignment.MiddleCenter,
        Padding = new Padding(24),
        Font = new Font(SystemFonts.MessageBoxFont!.FontFamily, 11F)
    };

    /// <summary>
    /// Files pages already subscribed to, so a page handed back after a tab switch is not
    /// subscribed twice.
    /// </summary>
    private readonly HashSet<MyFilesPageViewModel> _hookedFiles = [];
    /// <summary>
    /// The last status object handed to TakeStatus, compared by reference so the same report is not
    /// handed over again.
    /// </summary>
    private BackupTrayStatus? _takenStatus;

    /// <summary>
    /// Builds the window and starts the refresh loop.
    /// </summary>
    public MainForm()
    {
        // The dialogs factory returns this form only when it is called, so the dialogs get the
        // window as their owner once it exists.
        var context = new ConsoleContext
        {
            // The console is run as the person it is about: no admin pipe.
            Admin = null,
            Tray = new TrayClient(new TrayPipeTransport()),
            Dialogs = new WinFormsDialogs(() => this),
            ConsoleVersion = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "-",
            ServerOnThisPc = false,
            OwnFilesOnly = true
        };

        // The shell starts on the files page in MyFiles mode; the cast yields null if the current
        // page is anything else.
        _shell = new ShellViewModel(context, ConsoleMode.MyFiles, null);
        _files = _shell.CurrentPage as MyFilesPageViewModel;

        Text = "PM Backup — " + context.UserName + " on " + context.MachineName;
        Font = SystemFonts.MessageBoxFont!;
        MinimumSize = new Size(820, 560);
        Size = new Size(1060, 700);
        StartPosition = FormStartPosition.CenterScreen;
        // An ArgumentException from reading the executable's icon leaves the default window icon
        // in place.
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch (ArgumentException)
        {
        }

        Build();
        Wire();

        // Splitter distances need real widths, which exist only after the first layout. With an
        // outer width of 1040, 1040 / 4 = 260, so the sidebar gets 240. The inner split leaves 360
        // pixels to the version pane, but never goes below Panel1MinSize.
        Shown += delegate
        {
            // The sidebar takes a quarter of the window at most.
            _outer.SplitterDistance = Math.Min(240, _outer.Width / 4);
            _inner.SplitterDistance = Math.Max(_inner.Panel1MinSize, _inner.Width - 360);
        };
        // Pages may only exist after StartAsync, so hooking waits for it; Render is then called
        // directly, which also clears a _renderQueued flag left set before the handle existed.
        Load += async delegate
        {
            await _shell.StartAsync();
            HookFiles();
            Render();
        };
        // Ticks are skipped while the window is hidden or minimised; anything TickAsync changes
        // reaches the screen through the change events wired in Wire.
        _tick.Tick += async delegate
        {
            if (!Visible || WindowState == FormWindowState.Minimized)
            {
                return;
            }

            await _shell.TickAsync();
        };
        _tick.Start();
        FormClosed += delegate { _tick.Stop(); };
    }

    /// <summary>
    /// Restores the window and puts it in front.
    /// </summary>
    public void BringUp()
    {
        // The window is brought back to normal size first so that Show and Activate bring forward
        // a usable window rather than a minimised one.
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        Show();
        Activate();
    }

    private void Build()
    {
        // Top toolbar: state on the left, buttons on the right.
        var toolbar = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(12, 10, 12, 8)
        };
        // The first column takes all spare width and the second sizes to the buttons, which keeps
        // the buttons against the right edge.
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var left = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Dock = DockStyle.Fill
        };
        left.Controls.Add(_state);
        left.Controls.Add(_facts);
        left.Controls.Add(_notes);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        // The cast gives the collection expression a target type for AddRange.
        buttons.Controls.AddRange((Control[])[_backUpNow, _pause, _resume, _refresh]);

        toolbar.Controls.Add(left, 0, 0);
        toolbar.Controls.Add(buttons, 1, 0);

        _bandPanel.Controls.Add(_band);
        _bandPanel.Controls.Add(_bandAction);

        // Files tab: folder tree, folder contents and version list side by side, actions under them.
        var treePane = new Panel { Dock = DockStyle.Fill };
        // Docking goes in reverse order of adding, so the heading added next takes the top and the
        // tree fills what is left.
        treePane.Controls.Add(_tree);
        treePane.Controls.Add(new Label
        {
            Text = "Backed-up folders",
            Dock = DockStyle.Top,
            Height = 22,
            Font = new Font(SystemFonts.MessageBoxFont!, FontStyle.Bold)
        });

        var fileActions = Bar(_up, _exclude, _include, _restoreDeleted);

        // Docked in reverse order: the action bar takes the bottom, the crumb the top, the error
        // note sits below the crumb, and the two lists overlap in the remaining space.
        var listPane = new Panel { Dock = DockStyle.Fill };
        listPane.Controls.Add(_entries);
        listPane.Controls.Add(_deleted);
        listPane.Controls.Add(_explorerNote);
        listPane.Controls.Add(_crumb);
        listPane.Controls.Add(fileActions);

        _entries.Dock = DockStyle.Fill;
        _deleted.Dock = DockStyle.Fill;
        _deleted.Visible = false;

        // _fileTitle is docked first at the top, the button bar at the bottom with the hint above
        // it, and the version list fills the middle.
        var versionPane = new Panel { Dock = DockStyle.Fill };
        versionPane.Controls.Add(_versions);
        versionPane.Controls.Add(_fileHint);
        versionPane.Controls.Add(Bar(_restoreCopy, _replace));
        versionPane.Controls.Add(_fileTitle);
        _versions.Dock = DockStyle.Fill;

        _inner.Panel1.Controls.Add(listPane);
        _inner.Panel2.Controls.Add(versionPane);
        _outer.Panel1.Controls.Add(treePane);
        _outer.Panel2.Controls.Add(_inner);

        _filesTab.Controls.Add(_outer);
        _filesTab.Padding = new Padding(6);

        // Restores tab: what has been asked for, what an administrator sent, then the acknowledge.
        var restoresRoot = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(6)
        };
        // The headings and the button bar size to their content, and the two lists share the
        // remaining height half and half.
        restoresRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        restoresRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        restoresRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        restoresRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        restoresRoot.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        restoresRoot.Controls.Add(new Label
        {
            Text = "Your restores on this PC",
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont!, FontStyle.Bold)
        }, 0, 0);
        _restoreList.Dock = DockStyle.Fill;
        restoresRoot.Controls.Add(_restoreList, 0, 1);
        restoresRoot.Controls.Add(new Label
        {
            Text = "Restores an administrator sent to you",
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont!, FontStyle.Bold),
            Margin = new Padding(0, 10, 0, 0)
        }, 0, 2);
        _noticeList.Dock = DockStyle.Fill;
        restoresRoot.Controls.Add(_noticeList, 0, 3);
        restoresRoot.Controls.Add(Bar(_ack), 0, 4);

        _restoresTab.Controls.Add(restoresRoot);

        _tabs.TabPages.Add(_filesTab);
        _tabs.TabPages.Add(_restoresTab);

        var status = new StatusStrip();
        status.Items.Add(_foot);

        // Fill first so it is docked last and sits under the bar.
        Controls.Add(_tabs);
        // _unlicensed and _tabs both fill the same space under the band; RenderLicense shows only
        // one of them.
        Controls.Add(_unlicensed);
        Controls.Add(_bandPanel);
        Controls.Add(toolbar);
        Controls.Add(status);
    }

    private static FlowLayoutPanel Bar(params Control[] controls)
    {
        // Docked to the bottom of its parent; WrapContents moves buttons to a second row when the
        // pane is narrow.
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(0, 4, 0, 0)
        };
        panel.Controls.AddRange(controls);
        return panel;
    }

    /// <summary>
    /// Arguments must alternate a string title and an int width, for example ("Name", 260, "Size",
    /// 90) gives two columns. Single selection is used because every handler reads only a lone
    /// selected item.
    /// </summary>
    private static ListView List(params object[] columns)
    {
        var list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false
        };
        for (var i = 0; i < columns.Length; i += 2)
        {
            list.Columns.Add((string)columns[i], (int)columns[i + 1]);
        }

        return list;
    }

    private void Wire()
    {
        // Shell properties, bands and restores all go through QueueRender, so any number of
        // changes ends in one redraw.
        _shell.PropertyChanged += (_, _) => QueueRender();
        _shell.Bands.CollectionChanged += (_, _) => QueueRender();
        _shell.Restores.CollectionChanged += (_, _) => QueueRender();

        // The files page may not exist yet; Run skips a null command and one whose CanExecute is
        // false.
        _backUpNow.Click += (_, _) => Run(_files?.SyncNowCommand);
        _resume.Click += (_, _) => Run(_files?.ResumeCommand);
        // Shared data is refreshed before the current page, and each step is awaited before the
        // next begins.
        _refresh.Click += async (_, _) =>
        {
            await _shell.RefreshSharedAsync();
            if (_shell.CurrentPage is not null)
            {
                await _shell.CurrentPage.RefreshAsync();
            }
        };

        // Pause under a chevron, durations as labels rather than "180".
        _pause.Click += (_, _) =>
        {
            // The menu is rebuilt on each click from the current choices. For example, choices 30,
            // 60 and 180 give "30 minutes", "1 hour" and "3 hours", and each item runs
            // PauseCommand with its own number of minutes.
            _pauseMenu.Items.Clear();
            foreach (var minutes in _files?.PauseChoices ?? [])
            {
                var item = new ToolStripMenuItem(Duration(minutes));
                var chosen = minutes;
                item.Click += (_, _) => Run(_files?.PauseCommand, chosen);
                _pauseMenu.Items.Add(item);
            }

            // With no choices, no menu opens.
            if (_pauseMenu.Items.Count > 0)
            {
                _pauseMenu.Show(_pause, new Point(0, _pause.Height));
            }
        };

        _bandAction.Click += (_, _) => Run(_bandAction.Tag as ICommand);

        // Indent and glyphs live here, not in the view model.
        _tree.Format += (_, e) =>
        {
            if (e.ListItem is TreeNode node)
            {
                e.Value = new string(' ', node.Depth * 4) +
                          (node.Chevron.Length > 0 ? node.Chevron + " " : "   ") + node.Name;
            }
        };
        _tree.SelectedIndexChanged += (_, _) =>
        {
            // Skipped while rendering, because RenderExplorer sets SelectedItem itself and that
            // must not be sent back to the explorer.
            if (!_rendering && _explorer is not null && _tree.SelectedItem is TreeNode node)
            {
                _explorer.SelectedNode = node;
            }
        };

        _entries.SelectedIndexChanged += (_, _) =>
        {
            if (_rendering || _explorer is null)
            {
                return;
            }

            // A single click only selects files. Folders are opened by ItemActivate below, but the
            // buttons are refreshed in either case because exclude and include act on whatever row
            // is selected.
            var row = SelectedEntry;
            if (row is not null && row.IsFile)
            {
                _explorer.SelectedEntry = row;
            }

            RenderButtons();
        };
        _entries.ItemActivate += (_, _) =>
        {
            if (_explorer is not null && SelectedEntry is { IsDir: true } dir)
            {
                _explorer.SelectedEntry = dir;
            }
        };

        _deleted.SelectedIndexChanged += (_, _) => RenderButtons();

        _versions.SelectedIndexChanged += (_, _) =>
        {
            if (_rendering || _explorer is null)
            {
                return;
            }

            // No selection or more than one selected item clears the selected version.
            _explorer.SelectedVersion = _versions.SelectedItems.Count == 1
                ? _versions.SelectedItems[0].Tag as VersionRow
                : null;
            RenderButtons();
        };

        _up.Click += (_, _) => Run(_explorer?.UpCommand);
        _restoreCopy.Click += (_, _) => Run(_explorer?.CopyCommand);
        _replace.Click += (_, _) => Run(_explorer?.ReplaceCommand);
        // The selected row, or null, is the command parameter; CanExecute decides whether it
        // applies.
        _exclude.Click += (_, _) => Run(_files?.ExcludeCommand, SelectedEntry);
        _include.Click += (_, _) => Run(_files?.IncludeCommand, SelectedEntry);
        _restoreDeleted.Click += (_, _) =>
        {
            if (_deleted.SelectedItems.Count == 1 &&
                _deleted.SelectedItems[0].Tag is DeletedRow row)
            {
                Run(row.RestoreCommand);
            }
        };

        _noticeList.SelectedIndexChanged += (_, _) => RenderButtons();
        _ack.Click += (_, _) =>
        {
            if (_noticeList.SelectedItems.Count == 1 &&
                _noticeList.SelectedItems[0].Tag is NoticeRow notice)
            {
                Run(notice.AcknowledgeCommand);
            }
        };

        _tabs.SelectedIndexChanged += (_, _) =>
        {
            // The tab picks the page by name, and HookFiles then picks up whatever page instance
            // the shell now holds.
            _shell.NavigateTo(ReferenceEquals(_tabs.SelectedTab, _restoresTab) ? "restores" : "files");
            HookFiles();
            QueueRender();
        };
    }

    /// <summary>
    /// Null unless exactly one row is selected and its Tag is an EntryRow.
    /// </summary>
    private EntryRow? SelectedEntry =>
        _entries.SelectedItems.Count == 1 ? _entries.SelectedItems[0].Tag as EntryRow : null;

    private void HookFiles()
    {
        // A different files page from the shell replaces the remembered one; a null or non-files
        // current page keeps the last one.
        if (_shell.CurrentPage is MyFilesPageViewModel files && !ReferenceEquals(files, _files))
        {
            _files = files;
        }

        // A set, not the single remembered page: coming back to the files
        // tab hands over the same instance, and each page is hooked once.
        if (_files is not null && _hookedFiles.Add(_files))
        {
            // A new Explorer on the page is hooked when it appears; any other property change just
            // queues a render.
            _files.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MyFilesPageViewModel.Explorer))
                {
                    HookExplorer(_files.Explorer);
                }

                QueueRender();
            };
            HookExplorer(_files.Explorer);
        }

        // The restores page is subscribed to whenever a different instance becomes current.
        if (_shell.CurrentPage is RestoresPageViewModel restores && !ReferenceEquals(restores, _restores))
        {
            _restores = restores;
            _restores.PropertyChanged += (_, _) => QueueRender();
            _restores.Notices.CollectionChanged += (_, _) => QueueRender();
        }
    }

    private void HookExplorer(ExplorerViewModel? explorer)
    {
        // A null or already current explorer is ignored, so the same instance is never subscribed
        // twice in a row.
        if (explorer is null || ReferenceEquals(explorer, _explorer))
        {
            return;
        }

        _explorer = explorer;
        explorer.PropertyChanged += (_, _) => QueueRender();
        // One handler serves all four collections, since any change in any of them needs the same
        // redraw.
        NotifyCollectionChangedEventHandler handler = (_, _) => QueueRender();
        explorer.Tree.CollectionChanged += handler;
        explorer.Entries.CollectionChanged += handler;
        explorer.Deleted.CollectionChanged += handler;
        explorer.Versions.CollectionChanged += handler;
        QueueRender();
    }

    private static void Run(ICommand? command, object? parameter = null)
    {
        // CanExecute is checked with the same parameter that Execute receives.
        if (command is not null && command.CanExecute(parameter))
        {
            command.Execute(parameter);
        }
    }

    private void QueueRender()
    {
        // Returns when a render is already pending or running, or when the form has been disposed.
        if (_renderQueued || IsDisposed)
        {
            return;
        }

        _renderQueued = true;
        // Before the window handle exists the flag is set but nothing is posted, so later requests
        // are dropped until the Load handler's direct Render clears it.
        if (IsHandleCreated)
        {
            // BeginInvoke posts the render to the UI thread, so change events raised on any thread
            // end in one render there.
            BeginInvoke(new Action(Render));
        }
    }

    private void Render()
    {
        // Set for the whole render so that events raised while it runs, TakeStatus included, do
        // not post another render.
        _renderQueued = true;
        try
        {
            if (IsDisposed)
            {
                return;
            }

            // Run on every render so that a page swap is noticed even when no tab event announced
            // it.
            HookFiles();

            // Each status report is handed to the files page once.
            if (_shell.CrewStatus is { } status &&
                _files is not null &&
                !ReferenceEquals(status, _takenStatus))
            {
                _takenStatus = status;
                _files.TakeStatus(status);
            }

            RenderAll();
        }
        finally
        {
            // Cleared in finally, so an exception during rendering does not block every later
            // render.
            _renderQueued = false;
        }
    }

    private void RenderAll()
    {
        _rendering = true;
        try
        {
            // RenderButtons comes last because it reads the list selections that RenderExplorer
            // and RenderRestores have just restored.
            RenderHeader();
            RenderBand();
            RenderLicense();
            RenderExplorer();
            RenderRestores();
            RenderButtons();
            _foot.Text = _shell.FootText;
            _foot.ForeColor = Colour(_shell.FootTone);
        }
        finally
        {
            _rendering = false;
        }
    }

    private void RenderHeader()
    {
        var files = _files;
        // With no files page or no status report yet, fixed text is shown and the notes are
        // cleared.
        if (files is null || _shell.CrewStatus is null)
        {
            _state.Text = "Backup is not active on this PC";
            _state.ForeColor = SystemColors.ControlText;
            _facts.Text = "It starts when the PM server turns it on. You do not have to do anything.";
            _notes.Text = string.Empty;
            return;
        }

        // For example, the facts "A", "", "B" and null give "A   ·   B".
        _state.Text = files.State.Text ?? "-";
        _state.ForeColor = Colour(files.State.Tone);

        // The facts on one line, empty ones left out.
        _facts.Text = string.Join("   ·   ",
            new[] { files.BackedUpText, files.WaitingText, files.StorageText, files.ThisPcText }
                .Where(text => !string.IsNullOrEmpty(text)));

        // The pause and the switched-off controls, one line each.
        _notes.Text = string.Join(Environment.NewLine,
            new[] { files.PauseText, files.ControlsOffText }
                .Where(text => !string.IsNullOrEmpty(text)));
    }

    private void RenderLicense()
    {
        // notLicensed can only be true when _files is non-null, which is what the ! further down
        // relies on.
        var notLicensed = _files?.ShowsUnlicensed ?? false;
        _unlicensed.Text = notLicensed
            ? "Backup is not licensed for this site." + Environment.NewLine +
              Environment.NewLine + _files!.LicenseText
            : string.Empty;
        _unlicensed.Visible = notLicensed;
        _tabs.Visible = !notLicensed;
    }

    private void RenderBand()
    {
        // Only the last band is shown; with none the panel collapses to height 0.
        var band = _shell.Bands.LastOrDefault();
        if (band is null)
        {
            _bandPanel.Height = 0;
            return;
        }

        _bandPanel.Height = 34;
        _bandPanel.BackColor = Background(band.Tone);
        _band.Text = band.Lead + "  " + band.Text;
        _bandAction.Visible = band.HasAction;
        _bandAction.Text = band.ActionText ?? string.Empty;
        _bandAction.Tag = band.Action;
    }

    private void RenderExplorer()
    {
        var explorer = _explorer;
        // Without an explorer, every list and the crumb are emptied.
        if (explorer is null)
        {
            _tree.DataSource = null;
            _entries.Items.Clear();
            _deleted.Items.Clear();
            _versions.Items.Clear();
            _crumb.Text = string.Empty;
            return;
        }

        // The tree is rebound only when its nodes change.
        var nodes = explorer.Tree.ToList();
        // Rebinding resets the list box's selection and scroll position, so it is done only when
        // the node sequence differs by element equality.
        if (_tree.DataSource is not List<TreeNode> shown || !shown.SequenceEqual(nodes))
        {
            _tree.DataSource = nodes;
        }

        // The selection is taken from the node marked IsSelected; if no node is marked, the list
        // box keeps its own selection.
        var selected = nodes.FirstOrDefault(node => node.IsSelected);
        if (selected is not null && !ReferenceEquals(_tree.SelectedItem, selected))
        {
            _tree.SelectedItem = selected;
        }

        _crumb.Text = explorer.IsBusy ? "Reading..." : explorer.Crumb + "   (" + explorer.ItemsText + ")";
        _explorerNote.Text = explorer.Error ?? string.Empty;
        // 22 pixels shows one line of error text; 0 collapses the note.
        _explorerNote.Height = explorer.HasError ? 22 : 0;

        _entries.Visible = explorer.ShowsEntries;
        _deleted.Visible = explorer.ShowsDeleted;

        // Lists are refilled only when their rows change, and the selection
        // is put back by identity.
        Fill(_entries, explorer.Entries, row => new ListViewItem(new[]
        {
            (row.IsDir ? "▸ " : string.Empty) + row.Name, row.Size, row.Modified, row.State.Text ?? string.Empty
        })
        {
            // Excluded rows are grey even if they also need a look; warning colour applies only to
            // included rows.
            ForeColor = row.Excluded
                ? SystemColors.GrayText
                : row.NeedsLook ? Colour(Tone.Warn) : SystemColors.WindowText
        });

        Fill(_deleted, explorer.Deleted, row => new ListViewItem(new[]
        {
            row.Name, row.Folder, row.DeletedText, row.Size
        }));

        // A selected file shows its name and size; otherwise the deleted view or a prompt decides
        // the title.
        _fileTitle.Text = explorer.HasFile ? explorer.FileName + " · " + explorer.FileSize : explorer.ShowsDeleted ? "Deleted files" : "Select a file to see its versions";
        // The first matching case wins: the deleted view, then a cloud-only version, then changes
        // since the backup, then not backed up, and the explorer's own hint last.
        _fileHint.Text = explorer.ShowsDeleted
            ? explorer.Source.DeletedHint
            : explorer.CloudOnly
                ? "This version is in the cloud copy. The PM server gets it first; the restore takes longer."
                : explorer.ChangedSinceBackup ? "This file changed after its last backup." :
                explorer.NotBackedUp ? "This file is not backed up yet." :
                explorer.FootHint;
        // Selected from the view model only counts when the list is rebuilt; when the rows are
        // unchanged Fill returns first and the current selection stays.
        Fill(_versions, explorer.Versions, row => new ListViewItem(new[] { row.Title, row.Location, row.Sub })
        {
            Selected = row.IsSelected
        });
    }

    private static void Fill<T>(ListView list, IEnumerable<T> rows, Func<T, ListViewItem> item)
        where T : class
    {
        // Materialised once, so the comparison and the fill see the same rows.
        var rowList = rows.ToList();

        // The same rows in the same order leave the list, and what the
        // person was looking at, alone.
        if (list.Items.Count == rowList.Count &&
            rowList.Select((row, i) => ReferenceEquals(list.Items[i].Tag, row)).All(same => same))
        {
            return;
        }

        // The selected row is remembered by its Tag object and selected again in the rebuilt list
        // if that same object is still present.
        var selected = list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag : null;
        // BeginUpdate and EndUpdate hold back redraws while the list is cleared and filled.
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var row in rowList)
        {
            var viewItem = item(row);
            viewItem.Tag = row;
            if (ReferenceEquals(row, selected))
            {
                viewItem.Selected = true;
            }

            list.Items.Add(viewItem);
        }

        list.EndUpdate();
    }

    private void RenderRestores()
    {
        Fill(_restoreList, _shell.Restores, row => new ListViewItem(new[]
        {
            row.Name, row.StateText.Text ?? string.Empty, row.Detail ?? string.Empty
        })
        {
            ForeColor = Colour(row.StateText.Tone)
        });

        // A restore moves on while its row stays: its state and details are
        // updated in place.
        foreach (ListViewItem viewItem in _restoreList.Items)
        {
            if (viewItem.Tag is CrewRestoreRow restore)
            {
                viewItem.SubItems[1].Text = restore.StateText.Text ?? string.Empty;
                viewItem.SubItems[2].Text = restore.Detail ?? string.Empty;
            }
        }

        // Without a restores page the notice list is filled with nothing, which empties it.
        IEnumerable<NoticeRow> noticeRows = _restores?.Notices ?? [];
        Fill(_noticeList, noticeRows, row => new ListViewItem(new[]
        {
            row.By, row.State.Text ?? string.Empty, row.Reason
        })
        {
            // Unread notices are bold. The tooltip lists one file per line, adding " · where" and
            // " · detail" only when each is present.
            Font = row.Unread
                ? new Font(_noticeList.Font, FontStyle.Bold)
                : _noticeList.Font,
            ToolTipText = string.Join(Environment.NewLine,
                row.Files.Select(f => f.Name +
                    (string.IsNullOrEmpty(f.Where) ? string.Empty : " · " + f.Where) +
                    (f.HasDetail ? " · " + f.Detail : string.Empty)))
        });
        _noticeList.ShowItemToolTips = true;

        // Both counts come from the shell, not from the restores page. With 2 restores running and
        // 3 unread the tab reads "Restores (2)"; with 0 running and 3 unread it reads "Restores (3
        // new)".
        var unread = _shell.Notices.Count(n => n.ReadMs is null);
        var inProgress = _shell.Restores.Count(r => !r.Ended);
        _restoresTab.Text = inProgress > 0
            ? "Restores (" + inProgress + ")"
            : unread > 0 ? "Restores (" + unread + " new)" : "Restores";
    }

    private void RenderButtons()
    {
        var files = _files;
        var explorer = _explorer;

        Set(_backUpNow, files?.ShowsBackUpNow ?? false, files?.SyncNowCommand!);
        // Pause shows only while pausing is offered and nothing is paused; CanExecute is asked
        // with the first choice, or 0 when there are none.
        Set(_pause, files?.ShowsPause == true && files.IsPaused == false, files?.PauseCommand!,
            files?.PauseChoices.FirstOrDefault() ?? 0);
        Set(_resume, files?.IsPaused ?? false, files?.ResumeCommand!);

        Set(_up, explorer is not null, explorer?.UpCommand!);
        Set(_exclude, files?.ShowsExclusions == true && (explorer?.ShowsEntries ?? false), files?.ExcludeCommand!, SelectedEntry);
        Set(_include, files?.ShowsExclusions == true && (explorer?.ShowsEntries ?? false), files?.IncludeCommand!, SelectedEntry);
        _restoreDeleted.Visible = explorer?.ShowsDeleted ?? false;
        // Enabled by selection alone; the click handler runs the row's own command only if it can
        // execute.
        _restoreDeleted.Enabled = _deleted.SelectedItems.Count == 1;
        Set(_restoreCopy, explorer is not null && explorer.ShowsEntries, explorer?.CopyCommand!);
        Set(_replace, explorer?.ShowsReplace == true && explorer.ShowsEntries, explorer?.ReplaceCommand!);
        _restoreCopy.Text = explorer?.Source.CopyText ?? "Restore a copy";

        // Only an unread notice can be acknowledged.
        _ack.Enabled = _noticeList.SelectedItems.Count == 1 &&
                       _noticeList.SelectedItems[0].Tag is NoticeRow { Unread: true };
    }

    private static void Set(Button button, bool visible, ICommand command, object? parameter = null)
    {
        button.Visible = visible;
        // A hidden button is always disabled; a null command or a false CanExecute also disables a
        // visible one.
        button.Enabled = visible && command is not null && command.CanExecute(parameter);
    }

    /// <summary>
    /// For example, 45 gives "45 minutes", 60 gives "1 hour", 120 gives "2 hours" and 90 gives "1 h
    /// 30 min". Zero or negative values fall into the first arm.
    /// </summary>
    private static string Duration(int minutes) => minutes switch
    {
        < 60 => minutes.ToString(CultureInfo.InvariantCulture) + " minutes",
        60 => "1 hour",
        _ => minutes % 60 == 0
            ? (minutes / 60).ToString(CultureInfo.InvariantCulture) + " hours"
            : (minutes / 60).ToString(CultureInfo.InvariantCulture) +
              " h " + (minutes % 60).ToString(CultureInfo.InvariantCulture) + " min"
    };

    private static Color Colour(Tone tone)
    {
        // Dark mode uses lighter shades so the text stays readable on a dark background; any tone
        // not listed uses the normal text colour.
        if (Application.IsDarkModeEnabled)
        {
            return tone switch
            {
                Tone.Ok => Color.FromArgb(108, 203, 148),
                Tone.Warn => Color.FromArgb(232, 179, 104),
                Tone.Error => Color.FromArgb(255, 153, 164),
                Tone.Accent or Tone.Info => Color.FromArgb(76, 194, 255),
                _ => SystemColors.ControlText
            };
        }

        return tone switch
        {
            Tone.Ok => Color.ForestGreen,
            Tone.Warn => Color.DarkGoldenrod,
            Tone.Error => Color.Firebrick,
            Tone.Accent or Tone.Info => Color.SteelBlue,
            _ => SystemColors.ControlText
        };
    }

    private static Color Background(Tone tone)
    {
        // Pale tints behind the band in light mode and dark tints in dark mode; Accent, Info and
        // any other tone share the last colour.
        if (Application.IsDarkModeEnabled)
        {
            return tone switch
            {
                Tone.Ok => Color.FromArgb(30, 51, 38),
                Tone.Warn => Color.FromArgb(51, 41, 26),
                Tone.Error => Color.FromArgb(68, 39, 38),
                _ => Color.FromArgb(32, 49, 58)
            };
        }

        return tone switch
        {
            Tone.Ok => Color.FromArgb(232, 245, 233),
            Tone.Warn => Color.FromArgb(255, 248, 225),
            Tone.Error => Color.FromArgb(253, 236, 234),
            _ => Color.FromArgb(232, 240, 250)
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer and the context menu are not in the form's Controls, so they are disposed
            // here rather than with the child controls.
            _tick.Dispose();
            _pauseMenu.Dispose();
        }

        base.Dispose(disposing);
    }
}
