using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService;
using Guardian.Services.Interfaces;
using Guardian.ViewModels;

namespace Guardian.Modals.ConnectionTest.ViewModel;

/// <summary>
/// The network test: a ping or a traceroute to a host, both run by the server service. The trace
/// asks one hop at a time with a growing ttl until the host answers or the hop limit is reached.
/// </summary>
public sealed partial class ConnectionTestViewModel : ViewModelBase
{
    public const int MaxHops = 30;
    private const int HopTimeoutMs = 4000;
    private const int HopBufferSize = 32;

    private readonly IToolsService _tools;
    private bool _disposed;

    public ConnectionTestViewModel(IToolsService tools)
    {
        _tools = tools;
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PingCommand), nameof(TraceRouteCommand))]
    private string _host = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PingCommand), nameof(TraceRouteCommand))]
    private bool _isRunning;

    /// <summary>One line per answer, as the test goes.</summary>
    public ObservableCollection<string> Lines { get; } = new();

    private bool CanRun() => !IsRunning && !string.IsNullOrWhiteSpace(Host);

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task PingAsync() => RunAsync(async host =>
    {
        var result = await _tools.GetPingTestResult(host);
        Lines.Add(Line(result.IpAddress ?? host, result));
    });

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task TraceRouteAsync() => RunAsync(async host =>
    {
        for (var ttl = 1; ttl <= MaxHops && !_disposed; ttl++)
        {
            var hop = await _tools.GetTracertResult(host, HopTimeoutMs, HopBufferSize, ttl, false);
            Lines.Add($"{ttl,2}  " + Line(hop.IpAddress ?? "*", hop));
            if (hop.Status == IPStatus.Success)
                return;
        }

        Lines.Add($"The host did not answer within {MaxHops} hops.");
    });

    private async Task RunAsync(Func<string, Task> test)
    {
        var host = Host.Trim();
        Lines.Clear();
        IsRunning = true;
        try
        {
            await test(host);
        }
        catch (Exception ex) when (ex is ServerUnreachableException or HttpRequestException or JsonException or TaskCanceledException)
        {
            Lines.Add(ex is ServerUnreachableException ? ex.Message : "The server service did not answer. Try again.");
        }
        finally
        {
            IsRunning = false;
        }
    }

    private static string Line(string address, TestResult result) =>
        string.IsNullOrWhiteSpace(result.AdditionalInfo)
            ? $"{address}  {result.Status}"
            : $"{address}  {result.Status}  {result.AdditionalInfo.Trim()}";

    /// <summary>Stops a trace still running once the modal has closed.</summary>
    public override void Dispose()
    {
        _disposed = true;
        base.Dispose();
    }
}
