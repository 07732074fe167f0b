/*
 * Declares one cancellable call that sends application logs to the server.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Client.Service.Processors.Interfaces;

public interface IClientApplicationLogProcessor
{
    Task SendApplicationLogsToServer(CancellationToken ct = default);
}
