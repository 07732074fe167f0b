using System.IO.Pipes;
namespace Patch.Management.BackupConsole.Pipes;

// The transport points as console-owned interfaces, so the ViewModels
// and Services are testable with fakes.

// Connect, send and read one answer. Stateless: one pipe round trip per
// exchange. May throw PipeTransportException with a typed failure.
public interface IAdminTransport
{
    /// <summary>
    /// Request bytes go as one message; the answer is one message of at most 1 MiB.
    /// </summary>
    Task<byte[]> ExchangeAsync(byte[] request, CancellationToken ct);
}


// Client transport seam (the tray): one request line per exchange.
public interface ITrayTransport
{
    /// <summary>
    /// The line must be non-empty, hold no newline and be at most 256 UTF-8 bytes, or
    /// ArgumentException is thrown.
    /// </summary>
    Task<byte[]> ExchangeAsync(string line, CancellationToken ct);
}
