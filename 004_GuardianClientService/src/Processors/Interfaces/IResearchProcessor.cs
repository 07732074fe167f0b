/*
 * RunResearch takes no token; SendResearchFile is cancellable through an optional one.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Client.Service.Processors.Interfaces;

public interface IResearchProcessor
{
    Task RunResearch();
    Task SendResearchFile(CancellationToken ct = default);
}
