/*
 * Declares one license update sync, cancellable through an optional token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Client.Service.Processors.Interfaces;

public interface IClientLicenseProcessor
{
    Task SyncEsetLicensesUpdates(CancellationToken ct = default);
}
