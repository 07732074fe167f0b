/*
 * Declares one update sync call, cancellable through an optional token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Client.Service.Processors.Interfaces;

public interface IClientEsetUpdateProcessor
{
    Task SyncEsetUpdates(CancellationToken ct = default);
}
