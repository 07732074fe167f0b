using Patch.Management.Core.Models.Clientdata;

namespace Patch.Management.Server.Processors.Interface;

/// <summary>The client catalogue: check-ins stored, the catalogue uploaded.</summary>
public interface IClientDataProcessor
{
    /// <summary>Stores one check-in; true when the host is new or a reported field changed.</summary>
    Task<bool> SaveClientDataAsync(ClientData clientData);

    /// <summary>Uploads the whole catalogue to the cloud; true when the cloud took it.</summary>
    Task<bool> SendClientDataAsync();
}
