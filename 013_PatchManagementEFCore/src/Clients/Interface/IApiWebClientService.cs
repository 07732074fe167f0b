using Patch.Management.Core.Clients;
using Patch.Management.Core.Models.Api;
using Patch.Management.Core.Models.Api.PackageDetails;

namespace Patch.Management.EFCore.Clients.Interface;

/// <summary>
/// Implementations that do not declare LastAuthorizeFailure report null through the default member.
/// </summary>
public interface IApiWebClientService
{
    /// <summary>
    /// Null on any failure. The cause, if known, is in LastAuthorizeFailure.
    /// </summary>
    Task<AuthorizationResponse?> GetAuthorization();

    /// <summary>All available packages (null on error).</summary>
    Task<PackageResponse?> GetPackages();

    /// <summary>
    /// Null when the package has no data or the call fails.
    /// </summary>
    Task<PackageDetailsResponse?> GetPackageDetails(string id);

    /// <summary>Posts how a package attempt went and returns the platform's answer.</summary>
    Task<PackageStatusPostResult> PostPackageStatus(StatusRequest statusRequest);

    /// <summary>
    /// Posts the local catalogue and returns the platform's answer per package.
    /// Null when the platform gives no usable answer.
    /// </summary>
    Task<PackageSyncResponse?> PostPackagesToPortal(List<PackageDetailsData> packages);

    /// <summary>
    /// The last GetAuthorization failure, if any.
    /// </summary>
    AuthorizeFailedException? LastAuthorizeFailure => null;
}
