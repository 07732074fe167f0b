using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;
using Patch.Management.Core.Backup;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// Administrator settings of the Backup module (<see cref="BackupAdminContract.ConfigValues"/>), one group
/// a page: each with what is stored, what the running service uses, and whether a restart is pending.
/// </summary>
public class SettingsPageViewModel : AdminPageViewModel
{
    public static readonly string[] SettingsNames =
        ["BackupEnabled", "AllowUserBackupNow", "AllowUserPauseMaxMin", "AllowUserExclusions", "AllowUserReplace"];
    public static readonly string[] StoreNames = ["BackupRetentionDryRun", "BackupRetentionPaused"];
    public static readonly string[] CloudNames = ["CloudMaxKbps", "CloudDailyMb", "CloudMonthlyMb", "CloudWindow"];

    private readonly string[] _names;

    public SettingsPageViewModel(AdminConsoleViewModel console, AdminPage page, string title, string[] names)
        : base(console, page, title)
    {
        _names = names;
        ToggleCommand = new AsyncCommand(row => SetAsync((SettingRow)row!, ((SettingRow)row!).IsOn ? 0 : 1, null),
            row => row is SettingRow { IsFlag: true });
        SaveCommand = new AsyncCommand(row => SaveAsync((SettingRow)row!), row => row is SettingRow { IsFlag: false });
        DefaultCommand = new AsyncCommand(row => SetAsync((SettingRow)row!, null, null), row => row is SettingRow { Value.Stored: not null });
    }

    public ObservableCollection<SettingRow> Settings { get; } = [];
    public AsyncCommand ToggleCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public AsyncCommand DefaultCommand { get; }
    public AsyncCommand RestartCommand => Console.RestartCommand;
    public bool RestartRequired { get; private set; }

    public override Task RefreshAsync() => ReadAsync(async () =>
    {
        var config = await Client.RequireAsync(AdminRequests.Config());
        var values = (config.Config ?? []).Select(v => new SettingRow(v)).ToDictionary(v => v.Name);
        Settings.Clear();
        foreach (var name in _names)
            if (values.TryGetValue(name, out var row))
                Settings.Add(row);
        RestartRequired = config.RestartRequired == true;
    });

    /// <summary>Stores the number or window typed into the row; an empty field puts the default back.</summary>
    private Task SaveAsync(SettingRow row)
    {
        var text = row.Edit?.Trim();
        if (string.IsNullOrEmpty(text))
            return SetAsync(row, null, null);
        if (row.IsWindow)
            return SetAsync(row, null, text);
        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            Shell.Say(row.Title + ": type a whole number, or leave the field empty for the default.", Tone.Error);
            return Task.CompletedTask;
        }
        return SetAsync(row, number, null);
    }

    /// <summary>Stores one value (neither: the default), with a reason for the audit log.</summary>
    protected Task SetAsync(SettingRow row, long? number, string? text)
    {
        var request = AdminRequests.ConfigSet(row.Name, number, text, null);
        if (!request.Ok)
        {
            Shell.Say(row.Title + ": " + request.Error, Tone.Error);
            return Task.CompletedTask;
        }
        var reason = Dialogs.AskReason("Change " + row.Title.ToLowerInvariant(),
            "The service uses the new value from its next start.", "Save", required: false);
        return reason is null ? Task.CompletedTask
            : ChangeAsync(AdminRequests.ConfigSet(row.Name, number, text, reason),
                row.Title + " is saved. Restart the service for it to take effect.");
    }
}

/// <summary>The cloud copy's local limits: rate, budgets and window, edited together.</summary>
public sealed class CloudPageViewModel : SettingsPageViewModel
{
    public CloudPageViewModel(AdminConsoleViewModel console) : base(console, AdminPage.Cloud, "Cloud", CloudNames) =>
        EditLimitsCommand = new AsyncCommand(_ => EditLimitsAsync(), _ => Settings.Count == CloudNames.Length);

    public AsyncCommand EditLimitsCommand { get; }

    public override async Task RefreshAsync()
    {
        await base.RefreshAsync();
        EditLimitsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The limits in the dialog; each changed one is stored (an emptied one goes back to no limit), with
    /// the one reason asked for them.</summary>
    private async Task EditLimitsAsync()
    {
        var rows = Settings.ToDictionary(s => s.Name);
        var current = new CloudLimits(rows["CloudMaxKbps"].StoredNumber, rows["CloudDailyMb"].StoredNumber,
            rows["CloudMonthlyMb"].StoredNumber, rows["CloudWindow"].StoredText);
        var edited = Dialogs.EditCloudLimits(current);
        if (edited is null || edited == current)
            return;
        var reason = Dialogs.AskReason("Change the limits of the cloud copy",
            "The service uses the new limits from its next start.", "Save", required: false);
        if (reason is null)
            return;
        (string Name, long? Number, string? Text)[] values =
        [
            ("CloudMaxKbps", edited.MaxKbps, null), ("CloudDailyMb", edited.DailyMb, null),
            ("CloudMonthlyMb", edited.MonthlyMb, null), ("CloudWindow", null, edited.Window)
        ];
        await TryAsync(async () =>
        {
            foreach (var (name, number, text) in values)
                if (number != rows[name].StoredNumber || text != rows[name].StoredText)
                    await Client.RequireAsync(AdminRequests.ConfigSet(name, number, text, reason));
            Shell.Say("The limits of the cloud copy are saved. The service uses them from its next start.", Tone.Ok);
        });
        await RefreshAsync();
    }
}

/// <summary>One setting: its stored and running values, and the text typed to change a number or window.</summary>
public sealed class SettingRow(BackupAdminConfigValue value) : ObservableObject
{
    private static readonly Dictionary<string, (string Title, string Hint)> Words = new()
    {
        ["BackupEnabled"] = ("Backup module", "Devices back up to this server."),
        ["AllowUserBackupNow"] = ("People may start a backup", "Back up now on their PC."),
        ["AllowUserPauseMaxMin"] = ("Longest pause people may set", "Minutes; 0 allows no pause."),
        ["AllowUserExclusions"] = ("People may leave files out", "Their own files and folders."),
        ["AllowUserReplace"] = ("People may replace a file", "By a backed-up version, besides restoring a copy."),
        ["BackupRetentionDryRun"] = ("Retention trial run", "Retention only reports what it would remove."),
        ["BackupRetentionPaused"] = ("Retention paused", "Retention removes nothing while paused."),
        ["CloudMaxKbps"] = ("Rate", "kbit/s"),
        ["CloudDailyMb"] = ("Budget per day", "MB"),
        ["CloudMonthlyMb"] = ("Budget per month", "MB"),
        ["CloudWindow"] = ("Window", "HH:mm-HH:mm, vessel time"),
    };

    private string? _edit = Text(value.Stored) ?? Number(value.Stored)?.ToString(CultureInfo.InvariantCulture);

    public BackupAdminConfigValue Value { get; } = value;
    public string Name => Value.Name;
    public string Title => Words.TryGetValue(Name, out var words) ? words.Title : Name;
    public string Hint => (Words.TryGetValue(Name, out var words) ? words.Hint : string.Empty)
        + (IsNumber ? " (" + Value.Min + " to " + Value.Max + ")" : string.Empty);
    public bool IsFlag => Value.Kind == BackupAdminContract.Flag;
    public bool IsNumber => Value.Kind == BackupAdminContract.Number;
    public bool IsWindow => Value.Kind == BackupAdminContract.Window;
    public long? StoredNumber => Number(Value.Stored);
    public string? StoredText => Text(Value.Stored);
    public long? EffectiveNumber => Number(Value.Effective);
    public bool RestartRequired => Value.RestartRequired;

    /// <summary>A flag as it will be after a restart: the stored value, else the default.</summary>
    public bool IsOn => (StoredNumber ?? Value.Default) is { } flag && flag != 0;

    public string EffectiveText => Show(Value.Effective);
    public string StoredShown => Value.Stored is null ? "Default" : Show(Value.Stored);
    public string ToggleText => IsOn ? "Turn off" : "Turn on";

    /// <summary>What is running, and what a restart brings when it differs.</summary>
    public ToneText State => RestartRequired
        ? new(EffectiveText + " now, " + (Value.Stored is null ? "the default" : StoredShown) + " after a restart", Tone.Warn)
        : new(EffectiveText);

    public string? Edit
    {
        get => _edit;
        set => SetProperty(ref _edit, value);
    }

    private string Show(object? value) => IsFlag
        ? (Number(value) is { } flag ? (flag != 0 ? "On" : "Off") : "Off")
        : IsWindow
            ? Text(value) ?? "Any time"
            : Number(value)?.ToString("N0", CultureInfo.CurrentCulture) ?? "No limit";

    // The values come as JSON numbers or strings.
    private static long? Number(object? value) => value switch
    {
        JsonElement { ValueKind: JsonValueKind.Number } e => e.GetInt64(),
        long l => l,
        int i => i,
        _ => null
    };

    private static string? Text(object? value) => value switch
    {
        JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
        string s => s,
        _ => null
    };
}
