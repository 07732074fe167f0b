/*
 * Sends one request line to the client service's status pipe and returns the raw answer bytes. The
 * line is checked first, then the pipe is connected within two seconds. On Windows the process
 * holding the pipe must be one of the client service names before anything is written. Writing and
 * reading share one 35-second budget. Every connect, identity, timeout and read problem surfaces
 * as a PipeTransportException with a typed failure, except cancellation by the caller, which
 * passes through unchanged.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;

namespace Patch.Management.BackupConsole.Pipes;

// Client transport over the status pipe of the Client service: one UTF-8 line
// out, one answer in.
[SupportedOSPlatform("windows")]
public sealed class TrayPipeTransport : ITrayTransport
{
    private const int ConnectTimeoutMs = 2000;

    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(35);


    public async Task<byte[]> ExchangeAsync(string line,
        CancellationToken ct)
    {
        // A newline is appended below as the end of the request, so a line that already holds one
        // is refused. The 256-byte cap counts UTF-8 bytes, not characters.
        if (string.IsNullOrEmpty(line) || line.Contains('\n')
            || Encoding.UTF8.GetByteCount(line) > 256)
        {
            throw new ArgumentException(
                "The request line is empty or over the limit.", nameof(line));
        }

        using var pipe = new NamedPipeClientStream(".", "Albetro.PatchManagement.ClientTray",
            PipeDirection.InOut, PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);

        try
        {
            await pipe.ConnectAsync(ConnectTimeoutMs, ct);
        }
        catch (TimeoutException ex)
        {
            throw new PipeTransportException(PipeFailure.NotRunning,
                "No status pipe.", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new PipeTransportException(PipeFailure.AccessDenied,
                "The status pipe refused the connection.", ex);
        }
        catch (IOException ex)
        {
            throw new PipeTransportException(PipeFailure.NotRunning,
                "The status pipe is busy or gone.", ex);
        }

        // Identity of the instance holding the name: the answer must come
        // from the installed client service. A name squatter running as the
        // user is refused before any data moves. Off Windows the pipe is a
        // Unix socket and there is no service control manager to ask.
        if (OperatingSystem.IsWindows() && !PipeServerCheck.IsServiceProcess(pipe.SafePipeHandle,
            ConsoleBrand.ClientServiceNames))
        {
            throw new PipeTransportException(PipeFailure.UntrustedServer,
                "The status pipe is not held by the PM client service.");
        }

        // The linked token fires on the caller's cancel or after 35 seconds, whichever comes
        // first; the filter on the catch below reports only the second as a Timeout.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(AnswerTimeout);

        try
        {
            var request = Encoding.UTF8.GetBytes(line + "\n");
            await pipe.WriteAsync(request, budget.Token);
            await pipe.FlushAsync(budget.Token);

            // One byte larger than the 65536-byte cap, so an oversized answer is seen rather than
            // silently cut: 65537 received bytes make length exceed the cap and give BadAnswer.
            var buffer = new byte[65537];
            int length = 0;
            // The pipe is read in its default mode, so the answer ends only when the service
            // closes its end and a read returns zero.
            while (true)
            {
                int got = await pipe.ReadAsync(buffer.AsMemory(length), budget.Token);
                if (got == 0)
                {
                    break;
                }

                length += got;
                if (length > 65536)
                {
                    throw new PipeTransportException(PipeFailure.BadAnswer,
                        "The status answer is over the limit.");
                }
            }

            if (length == 0)
            {
                throw new PipeTransportException(PipeFailure.BadAnswer,
                    "The status answer is empty.");
            }

            return buffer.AsSpan(0, length).ToArray();
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PipeTransportException(PipeFailure.Timeout,
                "No status answer in time.", ex);
        }
        catch (IOException ex)
        {
            throw new PipeTransportException(PipeFailure.BadAnswer,
                "The status pipe closed during the answer.", ex);
        }
    }
}
