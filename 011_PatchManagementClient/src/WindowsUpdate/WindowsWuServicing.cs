using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using Patch.Management.Core.Helpers;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// Windows servicing: the tools of the system folder run hidden with their output read (its last 64 KiB
/// kept), ended with their process tree when they outlast their time; busy while the servicing worker
/// or another DISM host runs.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsWuServicing : IWuServicing
{
    private const int MaxOutput = 65536;

    public Task<ProcessOutcome> RunAsync(string tool, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct) =>
        Run(Path.Combine(Environment.SystemDirectory, tool + ".exe"), arguments, timeout, ct);

    public bool Busy() => new[] { "TiWorker", "DismHost" }.Any(name =>
    {
        var processes = Process.GetProcessesByName(name);
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    });

    internal static async Task<ProcessOutcome> Run(string path, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct)
    {
        var start = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        Process process;
        try
        {
            process = Process.Start(start) ?? throw new InvalidOperationException(path + " did not start");
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            return new ProcessOutcome { StartFailed = true };
        }
        using (process)
        {
            var output = new StringBuilder();
            var incomplete = false;
            var reading = Task.Run(async () =>
            {
                var buffer = new char[4096];
                int read;
                while ((read = await process.StandardOutput.ReadAsync(buffer)) > 0)
                {
                    output.Append(buffer, 0, read);
                    if (output.Length <= MaxOutput) continue;
                    output.Remove(0, output.Length - MaxOutput);
                    incomplete = true;
                }
            });
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            budget.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(budget.Token);
                await reading.WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                process.Kill(entireProcessTree: true);
                return new ProcessOutcome { TimedOut = true, StdoutTail = output.ToString(), OutputIncomplete = true };
            }
            catch (TimeoutException)
            {
                incomplete = true;
            }
            return new ProcessOutcome { ExitCode = process.ExitCode, StdoutTail = output.ToString(), OutputIncomplete = incomplete };
        }
    }
}
