using Patch.Management.Core.Enums;
using Patch.Management.Core.Models.Api;

namespace Patch.Management.Client.Processors.Interfaces;

/// <summary>Whether this machine is one a package's step list is meant for, and why.</summary>
public interface IClientEligibility
{
    Tuple<bool, string> IsClientAllowedForPackage(Host? clients, PackagePurpose purpose);
}
