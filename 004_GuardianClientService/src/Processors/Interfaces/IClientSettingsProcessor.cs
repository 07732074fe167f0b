/*
 * Settings sync and the handling of client actions are two separate cancellable calls.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Client.Service.Processors.Interfaces;

public interface IClientSettingsProcessor
{
    Task SettingsSync(CancellationToken ct = default);
    Task HandleClientActions(CancellationToken ct = default);
}
