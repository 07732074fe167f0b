using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Enums;
using Patch.Management.Core.Ingest;
using Patch.Management.Core.Models.Api;
using Patch.Management.Core.Models.Api.PackageDetails;
using Patch.Management.Core.Models.Clientdata;
using Patch.Management.EFCore.Services.Interface;

namespace Patch.Management.Server.Controllers;

/// <summary>The package catalogue for the clients: the active packages, and one package's details.</summary>
[ApiController]
[Route("configuration")]
public sealed class ConfigurationController(IPackagesService packages, IIngestQueue<ClientData> checkIns,
    ILogger<ConfigurationController> logger) : ControllerBase
{
    /// <summary>
    /// The active packages. The request is the client's regular check-in: its name, address, kind of
    /// Windows and bitness go to the client catalogue.
    /// </summary>
    [HttpGet("getpackages")]
    public async Task<ActionResult<List<PackageManifest>>> GetPackages(bool isClientOs, string? bitVersion, string? clientName)
    {
        if (!string.IsNullOrWhiteSpace(clientName) && !checkIns.TryEnqueue(new ClientData
            {
                Hostname = clientName,
                Ip = Address(HttpContext.Connection.RemoteIpAddress),
                Os = (isClientOs ? OsType.OsClient : OsType.OsServer).ToString(),
                Architecture = bitVersion,
            }))
            logger.LogWarning("Check-in of {Client} dropped: the queue is full", clientName);

        var active = await packages.GetAllActive() ?? [];
        return active.Select(p => new PackageManifest { Id = p.id ?? "", Name = p.name ?? "" }).ToList();
    }

    [HttpGet("getpackageDetails")]
    public async Task<ActionResult<PackageServerDetails>> GetPackageDetails(string? packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId) || await packages.Find(packageId) is not { } package)
            return NotFound();
        return ToServerDetails(package);
    }

    /// <summary>What a client is told of a package: no download logins.</summary>
    private static PackageServerDetails ToServerDetails(PackageDetailsData p) => new()
    {
        Id = p.id ?? "",
        Name = p.name ?? "",
        Version = p.version,
        Package_Type = p.package_type,
        IsActive = p.active,
        Details = p.details ?? new Details(),
        Archive_Contents = p.archive_contents ?? [],
        Install_Steps = p.install_steps,
        Update_Steps = p.update_steps,
        Remove_Steps = p.remove_steps,
        Clients = p.clients ?? new Clients(),
    };

    private static string? Address(IPAddress? address) =>
        address is null ? null : (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
}
