using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Guardian.Clients.GuardianServerService.Models.Logs;
using Guardian.ViewModels;

namespace Guardian.Modals.GuardianLogs.ViewModel;

/// <summary>
/// The log viewer: pick this server or a client, one of its log files, and a level. The files are
/// read from the path the server lists, on this computer, and split into entries by
/// <see cref="LogLineFormat"/>.
/// </summary>
public sealed partial class GuardianLogsModalViewModel : ViewModelBase
{
    public const string ServerSource = "This server";

    private readonly IReadOnlyDictionary<string, IReadOnlyList<LogInformation>> _bySource;
    private IReadOnlyList<LogEntry> _all = [];
    private int _generation;

    public GuardianLogsModalViewModel(List<LogInformation>? serverLogs, List<ClientLog>? clientLogs)
    {
        var files = new Dictionary<string, IReadOnlyList<LogInformation>>(StringComparer.OrdinalIgnoreCase)
        {
            [ServerSource] = Newest(serverLogs)
        };
        foreach (var client in clientLogs ?? [])
        {
            if (client is null || string.IsNullOrWhiteSpace(client.ClientName))
                continue;
            var name = client.ClientName.Trim();
            files[name] = Newest((files.TryGetValue(name, out var known) ? known : []).Concat(client.Logs ?? []));
        }

        _bySource = files;
        Sources = files.Keys.ToList();
        Levels =
        [
            new LevelFilter("All levels", ["VRB", "DBG", "INF", "WRN", "ERR", "FTL"]),
            new LevelFilter("Information and above", ["INF", "WRN", "ERR", "FTL"]),
            new LevelFilter("Warnings and errors", ["WRN", "ERR", "FTL"]),
            new LevelFilter("Errors", ["ERR", "FTL"])
        ];
        _selectedLevel = Levels[0];
        SelectedSource = ServerSource;
    }

    public IReadOnlyList<string> Sources { get; }

    public IReadOnlyList<LevelFilter> Levels { get; }

    [ObservableProperty]
    private string? _selectedSource;

    [ObservableProperty]
    private IReadOnlyList<LogInformation> _files = [];

    [ObservableProperty]
    private LogInformation? _selectedFile;

    [ObservableProperty]
    private LevelFilter _selectedLevel;

    /// <summary>The entries of the selected file at the selected level.</summary>
    [ObservableProperty]
    private IReadOnlyList<LogEntry> _entries = [];

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>Why no entries are shown, or null when there are some.</summary>
    [ObservableProperty]
    private string? _message;

    partial void OnSelectedSourceChanged(string? value)
    {
        Files = value is not null && _bySource.TryGetValue(value, out var files) ? files : [];
        SelectedFile = Files.FirstOrDefault();
        if (SelectedFile is null)
        {
            _all = [];
            ApplyLevel();
        }
    }

    partial void OnSelectedFileChanged(LogInformation? value) => _ = LoadAsync(value);

    partial void OnSelectedLevelChanged(LevelFilter value) => ApplyLevel();

    private async Task LoadAsync(LogInformation? file)
    {
        var generation = ++_generation;
        if (file?.LogLocation is not { Length: > 0 } path)
            return;

        IsLoading = true;
        try
        {
            var entries = await Task.Run(() => Read(path));
            // A later selection won.
            if (generation != _generation)
                return;
            _all = entries;
            ApplyLevel();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (generation != _generation)
                return;
            _all = [];
            Entries = [];
            Message = $"The log file cannot be read: {ex.Message}";
        }
        finally
        {
            if (generation == _generation)
                IsLoading = false;
        }
    }

    private void ApplyLevel()
    {
        Entries = _all.Where(e => e.Level.Length == 0 || SelectedLevel.Codes.Contains(e.Level)).ToList();
        Message = Files.Count == 0 ? "No log files are listed for this computer."
            : Entries.Count == 0 ? "No entries at this level."
            : null;
    }

    /// <summary>Reads one file, newest entry first; the server may still be writing it.</summary>
    private static List<LogEntry> Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var entries = new List<LogEntry>();
        string? time = null, level = null;
        var text = new StringBuilder();

        void Flush()
        {
            if (time is not null || text.Length > 0)
                entries.Add(new LogEntry(time ?? string.Empty, level ?? string.Empty, text.ToString()));
            text.Clear();
        }

        while (reader.ReadLine() is { } line)
        {
            var match = LogLineFormat.EntryStart.Match(line);
            if (match.Success)
            {
                Flush();
                time = LogLineFormat.TimeOf(match);
                level = match.Groups["level"].Value;
                text.Append(match.Groups["text"].Value);
            }
            else
            {
                // A continuation line, such as a stack trace, belongs to the entry above it.
                if (text.Length > 0)
                    text.Append('\n');
                text.Append(line);
            }
        }

        Flush();
        entries.Reverse();
        return entries;
    }

    private static IReadOnlyList<LogInformation> Newest(IEnumerable<LogInformation>? logs) =>
        (logs ?? []).Where(l => l is not null).OrderByDescending(l => l.LogTime).ToList();
}
