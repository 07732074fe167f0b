/*
 * Declares two cancellable calls, ExecuteLogcollector and LogcollectorRequest, each taking an
 * optional token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Client.Service.Processors.Interfaces;

public interface IClientLogcollectorProcessor
{
    Task ExecuteLogcollector(CancellationToken ct = default);
    Task LogcollectorRequest(CancellationToken ct = default);
}
