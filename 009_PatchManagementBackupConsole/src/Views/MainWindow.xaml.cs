namespace Patch.Management.BackupConsole.Views;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;
using Patch.Management.BackupConsole.ViewModels;
using Patch.Management.Core.Backup;

/// <summary>One entry of the rail: its icon, its name and the page it opens.</summary>
public sealed record RailEntry(string Glyph, string Title, object Page);

/// <summary>
/// The console's window. In Server mode the Backup pages over the PM server's admin pipe; in the user's
/// mode the person's own backup on this PC, as the backup client shows it. The rail switches to the
/// console of the other mode.
/// </summary>
public partial class MainWindow : Window, INotifyPropertyChanged
{
	private readonly Preferences _preferences = new();
	private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(5) };
	private readonly MyFilesPageViewModel? _files;
	private BackupTrayStatus? _taken;

	/// <param name="mode">Server when this logon is elevated, else the person's own backup.</param>
	/// <param name="askedForServer">Started at user level with the server argument: the server console is offered.</param>
	public MainWindow(ConsoleMode mode, bool askedForServer)
	{
		var server = mode == ConsoleMode.Server;
		var context = new ConsoleContext
		{
			Admin = server ? new AdminPipeTransport() : null,
			Tray = server ? null : new TrayClient(new TrayPipeTransport()),
			Dialogs = new WpfDialogs(() => this),
			OwnFilesOnly = !server,
		};
		Shell = new ShellViewModel(context, mode, _preferences);
		if (server)
		{
			Admin = new AdminConsoleViewModel(Shell);
			Rail = [.. Admin.Rail.Select(page => new RailEntry(Glyph(page.Page), page.Title, page))];
			Admin.PropertyChanged += (_, _) => Changed(nameof(Current), nameof(Selected));
			Title = "PM Backup console — server " + context.MachineName;
		}
		else
		{
			_files = Shell.CurrentPage as MyFilesPageViewModel;
			Rail = [new RailEntry("\uE8B7", "My files", "files"), new RailEntry("\uE777", "Restores", "restores")];
			Shell.PropertyChanged += (_, e) => Shown(e.PropertyName);
			Title = "PM Backup — " + context.UserName + " on " + context.MachineName;
		}
		SwitchCommand = new AsyncCommand(_ => Done(SwitchMode));
		RefreshCommand = new AsyncCommand(_ => RefreshAsync());
		RailCommand = new AsyncCommand(_ => Done(() =>
		{
			_preferences.RailExpanded = !_preferences.RailExpanded;
			Changed(nameof(RailExpanded));
		}));
		AppearanceCommand = new AsyncCommand(name => Done(() =>
		{
			if (Enum.TryParse(name as string, out Appearance appearance))
				_preferences.Appearance = appearance;
			ApplyAppearance();
		}));
		if (askedForServer)
		{
			Band? band = null;
			band = new Band(Tone.Info, "Server console",
				"The backup administration of the PM server needs an administrator's rights.",
				"Open as administrator", new AsyncCommand(_ => Done(() =>
				{
					Shell.Bands.Remove(band!);
					SwitchMode();
				})));
			Shell.Bands.Add(band);
		}
		ApplyAppearance();
		InitializeComponent();
		DataContext = this;
		Loaded += async (_, _) =>
		{
			if (Admin is not null)
				await Admin.StartAsync();
			else
				await Shell.StartAsync();
		};
		// Only the person's own backup changes by itself; it is read again while the window shows.
		_tick.Tick += async (_, _) =>
		{
			if (Admin is null && IsVisible && WindowState != WindowState.Minimized)
				await Shell.TickAsync();
		};
		_tick.Start();
		Closed += (_, _) => _tick.Stop();
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	public ShellViewModel Shell { get; }

	/// <summary>The server mode's pages; null in the user's mode.</summary>
	public AdminConsoleViewModel? Admin { get; }

	public IReadOnlyList<RailEntry> Rail { get; }
	public bool RailExpanded => _preferences.RailExpanded;
	public string SwitchText => Admin is null ? "Server console" : "My own backup";
	public string SwitchHint => Admin is null
		? "Opens the backup administration of this PM server, as an administrator."
		: "Opens the console of your own backup, at your own account's level.";
	public AsyncCommand SwitchCommand { get; }
	public AsyncCommand RefreshCommand { get; }
	public AsyncCommand RailCommand { get; }
	public AsyncCommand AppearanceCommand { get; }

	/// <summary>The page on show.</summary>
	public object? Current => Admin is not null ? Admin.Current : Shell.CurrentPage;

	public RailEntry? Selected
	{
		get => Admin is not null
			? Rail.FirstOrDefault(entry => entry.Page == Admin.Selected)
			: Rail.FirstOrDefault(entry => (string)entry.Page == (Shell.CurrentPage is RestoresPageViewModel ? "restores" : "files"));
		set
		{
			if (value is null || value == Selected)
				return;
			if (Admin is not null)
			{
				_ = Admin.OpenAsync((AdminPageViewModel)value.Page);
				return;
			}
			Shell.NavigateTo((string)value.Page);
			_ = Shell.CurrentPage?.RefreshAsync();
		}
	}

	/// <summary>Restores the window and puts it in front.</summary>
	public void BringUp()
	{
		if (WindowState == WindowState.Minimized)
			WindowState = WindowState.Normal;
		Show();
		Activate();
	}

	private async Task RefreshAsync()
	{
		if (Admin is not null)
		{
			await Admin.Current.RefreshAsync();
			return;
		}
		await Shell.RefreshSharedAsync();
		if (Shell.CurrentPage is not null)
			await Shell.CurrentPage.RefreshAsync();
	}

	/// <summary>Starts the console of the other mode; this one stays open.</summary>
	private void SwitchMode()
	{
		if (Admin is not null)
		{
			if (!Elevation.StartAtUserLevel())
				Shell.Say("The console of your own backup did not start.", Tone.Error);
			return;
		}
		if (Elevation.StartElevated(out var error))
			Shell.Say("The server console opens in its own window.", Tone.Neutral);
		else if (error is not null)
			Shell.Say("The server console did not start: " + error, Tone.Error);
	}

	// The shell's status goes to the files page once per status read; the page and rail follow the shell.
	private void Shown(string? property)
	{
		if (property is nameof(ShellViewModel.CrewStatus) or null or "" && Shell.CrewStatus is { } status
			&& _files is not null && !ReferenceEquals(status, _taken))
		{
			_taken = status;
			_files.TakeStatus(status);
		}
		if (property is nameof(ShellViewModel.CurrentPage) or null or "")
			Changed(nameof(Current), nameof(Selected));
	}

	/// <summary>Puts the colours of the chosen appearance in place; System follows the apps' mode of Windows.</summary>
	private void ApplyAppearance()
	{
		var dark = _preferences.Appearance switch
		{
			Appearance.Dark => true,
			Appearance.Light => false,
			_ => SystemUsesDark(),
		};
		var colours = new ResourceDictionary
		{
			Source = new Uri("pack://application:,,,/Themes/" + (dark ? "Dark" : "Light") + ".xaml", UriKind.Absolute),
		};
		var merged = Application.Current.Resources.MergedDictionaries;
		if (merged.Count > 0)
			merged[0] = colours;
		else
			merged.Add(colours);
	}

	private static bool SystemUsesDark()
	{
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
			return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
		}
		catch (Exception exception) when (exception is System.Security.SecurityException
			or UnauthorizedAccessException or System.IO.IOException)
		{
			return false;
		}
	}

	private static string Glyph(AdminPage page) => page switch
	{
		AdminPage.Overview => "\uE80F",
		AdminPage.Devices or AdminPage.Device => "\uE7F8",
		AdminPage.Holds => "\uE7BA",
		AdminPage.Store => "\uEDA2",
		AdminPage.Cloud => "\uE753",
		AdminPage.Audit => "\uE9D9",
		_ => "\uE713",
	};

	// A command's work that ends at once.
	private static Task Done(Action work)
	{
		work();
		return Task.CompletedTask;
	}

	private void Changed(params string[] names)
	{
		foreach (var name in names)
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}
