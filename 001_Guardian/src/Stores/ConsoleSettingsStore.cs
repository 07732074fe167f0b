/*
 * Keeps console display preferences in a JSON file, under the local application data folder by
 * default or at a given path, loaded once at construction. Every property setter goes through Set,
 * which ignores unchanged values, writes the new value into the in-memory settings, saves the
 * whole file and then raises PropertyChanged. Load and save failures of the listed exception kinds
 * fall back quietly: a missing, unreadable or malformed file yields default settings.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Guardian.Clients.GuardianServerService;
using Guardian.Models.Settings;
using Guardian.Stores.Interfaces;

namespace Guardian.Stores;

public sealed class ConsoleSettingsStore : ObservableObject, IConsoleSettingsStore
{
	private readonly string _path;
	private readonly ConsoleSettings _settings;

	public ConsoleSettingsStore()
		: this(Path.Combine(
			  Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			  "Guardian",
			  "console-settings.json"))
	{
	}

	public ConsoleSettingsStore(string path)
	{
		_path = path;
		_settings = Load(path);
	}

	public ThemeChoice Theme
	{
		get => _settings.Theme;
		set => Set(_settings.Theme, value, v => _settings.Theme = v);
	}

	public OverviewLayout OverviewLayout
	{
		get => _settings.OverviewLayout;
		set => Set(_settings.OverviewLayout, value, v => _settings.OverviewLayout = v);
	}

	public bool Notifications
	{
		get => _settings.Notifications;
		set => Set(_settings.Notifications, value, v => _settings.Notifications = v);
	}

	public bool StartWithWindows
	{
		get => _settings.StartWithWindows;
		set => Set(_settings.StartWithWindows, value, v => _settings.StartWithWindows = v);
	}

	public TimeDisplay TimeDisplay
	{
		get => _settings.TimeDisplay;
		set => Set(_settings.TimeDisplay, value, v => _settings.TimeDisplay = v);
	}

	public bool NavCollapsed
	{
		get => _settings.NavCollapsed;
		set => Set(_settings.NavCollapsed, value, v => _settings.NavCollapsed = v);
	}

	public DateTime? NotificationsMutedUntilUtc
	{
		get => _settings.NotificationsMutedUntilUtc;
		set => Set(_settings.NotificationsMutedUntilUtc, value, v => _settings.NotificationsMutedUntilUtc = v);
	}

	/// <summary>
	/// CallerMemberName fills name with the calling property, such as Theme, so the notification
	/// names the bound property. Equals copes with nulls, so setting NotificationsMutedUntilUtc
	/// from null to null neither saves nor notifies.
	/// </summary>
	private void Set<T>(T current, T value, Action<T> assign, [CallerMemberName] string? name = null)
	{
		if (Equals(current, value))
		{
			return;
		}

		assign(value);
		Save();
		OnPropertyChanged(name);
	}

	private static ConsoleSettings Load(string path)
	{
		try
		{
			// A file whose content is the JSON literal null deserializes to null and is also
			// replaced by defaults.
			return File.Exists(path)
				? JsonSerializer.Deserialize(File.ReadAllText(path), GuardianJsonContext.Default.ConsoleSettings)
					?? new()
				: new();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
		{
			return new();
		}
	}

	private void Save()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			// Writing to a sibling .tmp file and then moving it over the target means a write that
			// fails partway leaves the previous settings file in place.
			string temp = _path + ".tmp";
			File.WriteAllText(temp, JsonSerializer.Serialize(_settings, GuardianJsonContext.Default.ConsoleSettings));
			File.Move(temp, _path, overwrite: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Cosmetic state — a read-only profile should never surface as an error.
		}
	}
}
