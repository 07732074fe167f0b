using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Downlaods;
using Guardian.Commands;
using Guardian.Components;
using Guardian.Helpers;
using Guardian.Services.Interfaces;
using Guardian.ViewModels;
using Microsoft.Win32;

namespace Guardian.Modals.Reports.ViewModel;

/// <summary>
/// UI state and commands for the "Download reports" dialog: pick a report type and a destination file, then fetch the
/// PDF from the server and save it there.
/// <para>A 200 is saved as the PDF; a 202 means the server is still making the report; any other status shows the
/// message the server sent. When the outcome arrives after the window closed, it is repeated in the toast banner.
/// The same report may not be requested again within one minute of a successful download.</para>
/// </summary>
public sealed partial class DownloadReportsViewModel : ViewModelBase
{
    private readonly IDownloadService _downloadService;
    private readonly INotificationService? _toast;
    private DateTime? _lastDownloadUtc;
    private ReportType? _lastReport;
    private bool _closed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LocationText))]
    private ReportType _reportType;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LocationText))]
    [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    private string? _downloadPath;

    [ObservableProperty]
    private string? _resultMessage;

    [ObservableProperty]
    private UiStatus _resultStatus;

    /// <summary>The toast is optional.</summary>
    public DownloadReportsViewModel(IDownloadService downloadService)
        : this(downloadService, toast: null) { }

    public DownloadReportsViewModel(IDownloadService downloadService, INotificationService? toast)
    {
        _downloadService = downloadService;
        _toast = toast;
    }

    /// <summary>The chosen file's name, or "Choose a location" while no file is chosen.</summary>
    public string? LocationText => !string.IsNullOrEmpty(DownloadPath)
        ? Path.GetFileName(DownloadPath)
        : "Choose a location";

    [RelayCommand]
    private void Browse()
    {
        var dialog = new SaveFileDialog
        {
            FileName = ReportType == ReportType.RiskAssessment ? "Risk assessment.pdf" : "Security report.pdf",
            Filter = "PDF document (*.pdf)|*.pdf",
        };
        if (dialog.ShowDialog() == true)
        {
            DownloadPath = dialog.FileName;
        }
    }

    private bool CanDownload() => !string.IsNullOrEmpty(DownloadPath);

    /// <summary>
    /// GET the selected report and save it. A repeat of the same report type within one minute of a successful
    /// download shows "busy" instead. A failed save (locked file, full disk, missing folder) shows the reason.
    /// If the window was closed while this ran, the outcome also appears as a toast.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync()
    {
        // Path and type are captured before any await: changing the type clears DownloadPath, and
        // the user may change it while the fetch runs.
        var path = DownloadPath!;
        var report = ReportType;
        var name = report == ReportType.RiskAssessment ? "risk assessment" : "security report";
        // The cooldown is per report type and starts only after a saved 200. For example, a risk
        // assessment saved at 10:00:00 blocks another risk assessment until 10:01:00, but a
        // security report is allowed at 10:00:30.
        if (_lastDownloadUtc is { } lastUtc && _lastReport == report && DateTime.UtcNow - lastUtc < TimeSpan.FromMinutes(1))
        {
            Show(UiStatus.Err, "The server is busy with this report. Try again in 1 minute.");
            return;
        }
        // This interim text is always replaced by a Finish call, unless an exception type not
        // listed below escapes.
        Show(UiStatus.Neutral, "The server makes the report. This can take a few minutes. You can close this window: the download continues.");
        try
        {
            // The using disposes the response on every branch, including when the file write
            // throws.
            using var response = report == ReportType.RiskAssessment
                ? await _downloadService.GetRiskAssessment()
                : await _downloadService.GetSecurityReport();
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var pdf = await response.Content.ReadAsByteArrayAsync();
                await File.WriteAllBytesAsync(path!, pdf);
                // The stamp is set only after the write succeeds, so a failed save, a 202 or an
                // error leaves retry open.
                _lastDownloadUtc = DateTime.UtcNow;
                _lastReport = report;
                Finish(UiStatus.Ok, $"The {name} is saved as {Path.GetFileName(path)}.");
            }
            else if (response.StatusCode == HttpStatusCode.Accepted)
            {
                Finish(UiStatus.Warn, $"The server is still making the {name}. Try again in a few minutes.");
            }
            else
            {
                var body = await response.Content.ReadAsStringAsync();
                Finish(UiStatus.Err, $"The {name} was not downloaded.{Reason(body)} Try again.");
            }
        }
        catch (Exception e) when (e is ServerUnreachableException
                                   or HttpRequestException
                                   or TaskCanceledException
                                   or IOException
                                   or UnauthorizedAccessException)
        {
            // IO and access errors are reported as a failure to save to the chosen file. The rest
            // are reported as the server not answering.
            var saving = e is IOException or UnauthorizedAccessException;
            Finish(UiStatus.Err, saving
                ? $"The {name} could not be saved as {Path.GetFileName(path)}: {e.Message}"
                : $"The {name} was not downloaded. The server service did not answer. Try again.");
        }
    }

    private static string Reason(string body)
    {
        try
        {
            var response = JsonSerializer.Deserialize<DownloadReportsResponse>(body, JsonDefaults.CaseInsensitive);
            // The server's message gets exactly one trailing period: "Quota reached." and "Quota
            // reached" both give " Quota reached.". An empty or unparseable body adds nothing,
            // leaving "...not downloaded. Try again."
            return string.IsNullOrWhiteSpace(response?.message) ? string.Empty : " " + response.message.Trim().TrimEnd('.') + ".";
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>Update the dialog.</summary>
    private void Show(UiStatus status, string message)
    {
        ResultStatus = status;
        ResultMessage = message;
    }

    /// <summary>Update the dialog and, if the window was already closed, also the toast banner.</summary>
    private void Finish(UiStatus status, string message)
    {
        Show(status, message);
        // _closed is set only by Dispose. Built without a toast service, a late outcome reaches
        // only the dialog.
        if (_closed)
        {
            _toast?.Show(message);
        }
    }

    public override void Dispose()
    {
        // The fetch may still be running; its outcome then also shows as a toast.
        _closed = true;
        base.Dispose();
    }

    // Switching report type clears the chosen path, so Download stays disabled until a file is chosen again.
    partial void OnReportTypeChanged(ReportType value) => DownloadPath = null;
}
