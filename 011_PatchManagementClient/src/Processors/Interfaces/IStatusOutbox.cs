using Patch.Management.Core.Models.Api;

namespace Patch.Management.Client.Processors.Interfaces;

/// <summary>Package results waiting until the server has taken them.</summary>
public interface IStatusOutbox
{
    void Add(IEnumerable<ClientResult> results);

    IReadOnlyList<ClientResult> Pending();

    /// <summary>Drops the results the server took.</summary>
    void Remove(IEnumerable<ClientResult> delivered);
}
