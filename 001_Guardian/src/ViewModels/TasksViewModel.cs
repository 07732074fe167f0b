using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService;
using Guardian.Helpers;
using Guardian.Models.Tasks;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;

namespace Guardian.ViewModels;

/// <summary>
/// The Tasks page: the server's scheduled tasks, their last and next run, and a Start per task. Rows
/// are kept and updated in place, so a reload does not lose the row being started.
/// </summary>
public sealed partial class TasksViewModel : PageViewModel
{
    private readonly ITasksService _tasks;
    private readonly IConsoleSettingsStore _settings;
    private readonly INotificationService _toast;

    public TasksViewModel(ITasksService tasks, IConsoleSettingsStore settings, INotificationService toast)
    {
        _tasks = tasks;
        _settings = settings;
        _toast = toast;
        _settings.PropertyChanged += OnSettingChanged;
    }

    public ObservableCollection<TaskRow> Rows { get; } = new();

    protected override async Task LoadAsync(CancellationToken cancellationToken)
    {
        var tasks = await _tasks.GetTasksAsync(cancellationToken);
        foreach (var info in tasks.OrderBy(t => TaskDisplayName.For(t.TaskName), StringComparer.OrdinalIgnoreCase))
        {
            var row = Rows.FirstOrDefault(r => r.Task == info.TaskName);
            if (row is null)
                Rows.Add(new TaskRow(info, _settings.TimeDisplay));
            else
                row.Update(info);
        }

        // Tasks the server no longer lists leave the page.
        foreach (var gone in Rows.Where(r => tasks.All(t => t.TaskName != r.Task)).ToList())
            Rows.Remove(gone);
    }

    /// <summary>Asks the server to run one task now, then reloads the list.</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task StartAsync(TaskRow row)
    {
        if (row is null || row.IsStarting)
            return;

        row.IsStarting = true;
        try
        {
            var started = await _tasks.StartTaskAsync(row.Task, Lifetime);
            _toast.Show(started
                ? $"The server started \"{row.Name}\"."
                : $"The server did not start \"{row.Name}\". Try again.");
        }
        catch (Exception ex) when (ex is ServerUnreachableException or HttpRequestException or JsonException or TaskCanceledException)
        {
            _toast.Show(ex is ServerUnreachableException ? ex.Message : "The server service did not answer. Try again.");
        }
        finally
        {
            row.IsStarting = false;
        }

        await RefreshAsync();
    }

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(IConsoleSettingsStore.TimeDisplay))
            return;

        foreach (var row in Rows)
            row.SetDisplay(_settings.TimeDisplay);
    }

    public override void Dispose()
    {
        _settings.PropertyChanged -= OnSettingChanged;
        base.Dispose();
    }
}
