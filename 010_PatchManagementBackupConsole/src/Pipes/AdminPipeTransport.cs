using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Patch.Management.BackupConsole.Pipes;

// The admin pipe flow. The transport only sends and reads.
[SupportedOSPlatform("windows")]
public sealed class AdminPipeTransport : IAdminTransport
{
    // Connect tolerance.
    private const int ConnectTimeoutMs = 3000;

    // Time to read the answer of one frame.
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(70);

    private readonly string _pipeName;
    private readonly Func<NamedPipeClientStream, bool> _check;


    public AdminPipeTransport() : this("Albetro.PatchManagement.ServerAdmin", null) { }


    internal AdminPipeTransport(string pipeName,
        Func<NamedPipeClientStream, bool>? check)
    {
        _pipeName = pipeName;
        // A null check means the service image test; the injected form lets tests run without the
        // real service.
        _check = check
            ?? (pipe => PipeServerCheck.IsServiceImage(pipe.SafePipeHandle,
                "AlbetroPatchManagementServer", "Patch.Management.Server.exe"));
    }


    public async Task<byte[]> ExchangeAsync(byte[] request,
        CancellationToken ct)
    {
        // The 16384 byte cap is checked before any connect, so an oversized request never opens a
        // pipe.
        if (request is null || request.Length == 0 || request.Length > 16384)
        {
            throw new ArgumentException(
                "The request is empty or over the limit.", nameof(request));
        }

        using var pipe = new NamedPipeClientStream(".", _pipeName,
            PipeDirection.InOut, PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);

        try
        {
            // ConnectAsync throws TimeoutException when no instance appears within 3000 ms; that
            // and IOException both read as not running.
            await pipe.ConnectAsync(ConnectTimeoutMs, ct);
        }
        catch (TimeoutException ex)
        {
            throw new PipeTransportException(PipeFailure.NotRunning,
                "No admin pipe.", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new PipeTransportException(PipeFailure.AccessDenied,
                "The admin pipe refused the connection.", ex);
        }
        catch (IOException ex)
        {
            throw new PipeTransportException(PipeFailure.NotRunning,
                "The admin pipe is busy or gone.", ex);
        }

        // Identity of the instance we are about to send the request to: a
        // malicious pipe of the same name runs as the user, not the service.
        if (!_check(pipe))
        {
            throw new PipeTransportException(PipeFailure.UntrustedServer,
                "The admin pipe is not held by the PM server service.");
        }

        // Linked so that either the caller's token or the 70 s answer budget ends the exchange;
        // the filter below tells them apart.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(AnswerTimeout);

        try
        {
            // Message read mode is set after the identity check, so the per-message boundary read
            // below is in force before any data moves.
            // Where .NET's pipes are Unix sockets there is no message mode: the answer is what comes
            // before the server closes.
            if (OperatingSystem.IsWindows())
                pipe.ReadMode = PipeTransmissionMode.Message;
            await pipe.WriteAsync(request, budget.Token);
            await pipe.FlushAsync(budget.Token);

            return await ReadMessageAsync(pipe, 1048576, budget.Token);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PipeTransportException(PipeFailure.Timeout,
                "No admin answer in time.", ex);
        }
        catch (IOException ex)
        {
            throw new PipeTransportException(PipeFailure.BadAnswer,
                "The admin pipe closed during the answer.", ex);
        }
    }


    // One message of at most max bytes. A peer that sends more is cut off: a
    // message mode pipe gives no valid partial read above the limit.
    internal static async Task<byte[]> ReadMessageAsync(PipeStream pipe,
        int max, CancellationToken ct)
    {
        // One byte over max lets an over-long answer be seen: with max 1048576, a read that fills
        // 1048577 bytes trips the check.
        var buffer = new byte[max + 1];
        int length = 0;
        // Clear what was received so it does not stay in memory.
        try
        {
            do
            {
                int got = await pipe.ReadAsync(
                    buffer.AsMemory(length), ct);
                // Zero bytes means the peer closed; what was read so far is kept and judged by the
                // empty check.
                if (got == 0)
                {
                    break;
                }

                length += got;

                if (length > max)
                {
                    throw new PipeTransportException(PipeFailure.BadAnswer,
                        "The admin answer is over the limit.");
                }
            } while (!OperatingSystem.IsWindows() || !pipe.IsMessageComplete);

            if (length == 0)
            {
                throw new PipeTransportException(PipeFailure.BadAnswer,
                    "The admin answer is empty.");
            }

            return buffer.AsSpan(0, length).ToArray();
        }
        finally
        {
            // Only the received bytes hold data, so clearing length bytes is enough; the Min guard
            // keeps the range inside the buffer.
            Array.Clear(buffer, 0, Math.Min(length, buffer.Length));
        }
    }
}
