/*
 * Saving client logs and sending log data to the server are separate cancellable calls.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Client.Service.Processors.Interfaces;

public interface IClientLogProcessor
{
    Task SaveClientLogs(CancellationToken ct = default);
    Task SendLogDataToServer(CancellationToken ct = default);
}
