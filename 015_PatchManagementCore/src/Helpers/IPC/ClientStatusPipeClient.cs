using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models;

namespace Patch.Management.Core.Helpers.IPC;

/// <summary>
/// The tray's side of the client service's status pipe: one request line out, one JSON answer in
/// (the service closes its end after the answer). Every call gives null when the service does not
/// answer, refuses, is not the service, or answers with something that does not parse.
/// </summary>
public static class ClientStatusPipeClient
{
    public const string PipeName = "Albetro.PatchManagement.ClientTray";

    private const int ConnectTimeoutMs = 2000;
    private const int MaxRequestBytes = 256;
    private const int MaxAnswerBytes = 65536;
    // Backup commands may take the service up to 20 s; the answer is waited for a little longer.
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(35);

    public static async Task<ClientStatusResponse?> GetStatusAsync() =>
        Parse<ClientStatusResponse>(await ExchangeAsync("GET_STATUS").ConfigureAwait(false));

    public static async Task<WuCommandResponse?> SendWuCommandAsync(string request) =>
        Parse<WuCommandResponse>(await ExchangeAsync(request).ConfigureAwait(false));

    public static async Task<RebootCommandResponse?> SendRebootCommandAsync(string request) =>
        Parse<RebootCommandResponse>(await ExchangeAsync(request).ConfigureAwait(false));

    public static async Task<BackupTrayResponse?> SendBackupAsync(string request)
    {
        var answer = await ExchangeAsync(request).ConfigureAwait(false);
        if (answer is null) return null;
        try
        {
            return BackupJson.Deserialize<BackupTrayResponse>(answer);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static T? Parse<T>(byte[]? answer) where T : class
    {
        if (answer is null) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(answer, JsonOptions.Default);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The answer's bytes; null when there is none, it is empty or over the limit.</summary>
    private static async Task<byte[]?> ExchangeAsync(string line)
    {
        // One line only: a line end inside would end the request early on the service side.
        if (string.IsNullOrEmpty(line) || line.IndexOf('\n') >= 0 || Encoding.UTF8.GetByteCount(line) > MaxRequestBytes)
            return null;

        using var budget = new CancellationTokenSource(AnswerTimeout);
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            await pipe.ConnectAsync(ConnectTimeoutMs, budget.Token).ConfigureAwait(false);
            // The service runs in session 0, where no user can start a program: an instance held
            // from any other session is a program squatting on the name, and is not trusted.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT
                && (!GetNamedPipeServerSessionId(pipe.SafePipeHandle, out var session) || session != 0))
                return null;

            var request = Encoding.UTF8.GetBytes(line + "\n");
            await pipe.WriteAsync(request, 0, request.Length, budget.Token).ConfigureAwait(false);
            await pipe.FlushAsync(budget.Token).ConfigureAwait(false);

            // One byte over the limit, so an answer that is too long is seen as such.
            var buffer = new byte[MaxAnswerBytes + 1];
            var length = 0;
            while (length < buffer.Length)
            {
                var read = await pipe.ReadAsync(buffer, length, buffer.Length - length, budget.Token).ConfigureAwait(false);
                if (read == 0) break;
                length += read;
            }
            if (length == 0 || length > MaxAnswerBytes) return null;
            var answer = new byte[length];
            Array.Copy(buffer, answer, length);
            return answer;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException
            or OperationCanceledException or InvalidOperationException)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerSessionId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint sessionId);
}
