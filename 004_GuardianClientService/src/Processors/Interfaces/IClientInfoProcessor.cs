/*
 * Uploads client info as a cancellable call, and syncs a shutdown state passed as a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Client.Service.Processors.Interfaces;

public interface IClientInfoProcessor
{
    Task SendClientInfoToServer(CancellationToken ct = default);
    Task SyncShutdownState(bool shutdown);
}
