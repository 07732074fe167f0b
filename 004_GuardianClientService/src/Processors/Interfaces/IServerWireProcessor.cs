using System.Threading;
using System.Threading.Tasks;
using Guardian.Core.Enums;

namespace Guardian.Client.Service.Processors.Interfaces;

/// <summary>
/// Executes one wire file's action on the agent, over the connection it arrived on.
/// </summary>
public interface IServerWireProcessor
{
    /// <returns>Whether the wire carries an acknowledgement of this file.</returns>
    Task<bool> DispatchAsync(string file, ConnectionEnum connection, CancellationToken ct = default);
}
