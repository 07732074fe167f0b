using System.Text;

namespace Patch.Management.Core.Helpers.IPC;

/// <summary>Reads the one request line a pipe caller sends, bounded in size and time.</summary>
public static class PipeRequestReader
{
    /// <summary>How long a caller may take to send its line once connected.</summary>
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The line without its line end (UTF-8). Null when the caller sends more than
    /// <paramref name="maxLength"/> bytes before the line end, closes before it, or takes longer than
    /// <paramref name="timeout"/>. Cancelling <paramref name="cancellationToken"/> throws.
    /// </summary>
    public static async Task<string?> ReadLineAsync(Stream stream, int maxLength, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(timeout);
        // Room for the line, a '\r' and the '\n'; anything longer is refused.
        var buffer = new byte[maxLength + 2];
        var length = 0;
        try
        {
            while (length < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer, length, buffer.Length - length, budget.Token).ConfigureAwait(false);
                if (read == 0) return null;
                var end = Array.IndexOf(buffer, (byte)'\n', length, read);
                length += read;
                if (end < 0) continue;
                // Bytes after the line end are not part of the request.
                var line = end > 0 && buffer[end - 1] == '\r' ? end - 1 : end;
                return line > maxLength ? null : Encoding.UTF8.GetString(buffer, 0, line);
            }
            return null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
}
