using CommunityToolkit.Mvvm.ComponentModel;

namespace Guardian.Models.Tools;

public sealed partial class DiagnosticStep : ObservableObject
{
    private readonly string _defaultDetail;

    /// <summary>
    /// The initial detail is kept so Reset can restore it after a run changes Detail.
    /// </summary>
    public DiagnosticStep(string title, string detail)
    {
        Title = title;
        Detail = detail;
        _defaultDetail = detail;
    }

    [ObservableProperty] private string _detail;
    [ObservableProperty] private DiagnosticState _state;
    [ObservableProperty] private string _message;
    [ObservableProperty] private string _result = "Not run";

    public string Title { get; }
    
    /// <summary>
    /// Adds the message only when it is non-blank, e.g. "Ping, Failed. Timeout" or "Ping, Not run".
    /// </summary>
    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(Message))
        {
            return $"{Title}, {Result}. {Message}";
        }
        
        return Title + ", " + Result;
    }

    /// <summary>
    /// Marks the step as running, with no message.
    /// </summary>
    public void StartChecking()
    {
        State = DiagnosticState.Running;
        Result = "Checking…";
        Message = null;
    }

    /// <summary>
    /// Shows an outcome. A null detail keeps the original one, a null result takes the state's
    /// word, and a known duration is added to the detail.
    /// </summary>
    public void Complete(DiagnosticState state, TimeSpan? elapsed, string? detail, string? message, string? result)
    {
        State = state;
        Detail = (detail ?? _defaultDetail) + (elapsed is { } e ? $" · {e.TotalSeconds:0.0} s" : string.Empty);
        Message = message;
        Result = result ?? state switch
        {
            DiagnosticState.Ok => "Passed",
            DiagnosticState.Warn => "Warning",
            DiagnosticState.Err => "Failed",
            DiagnosticState.Skipped => "Skipped",
            _ => Result
        };
    }

    /// <summary>
    /// Returns the step to a chosen state and result, restores the original detail and clears the
    /// message.
    /// </summary>
    public void Reset(DiagnosticState state, string result)
    {
        State = state;
        Result = result;
        Detail = _defaultDetail;
        Message = null;
    }
}
