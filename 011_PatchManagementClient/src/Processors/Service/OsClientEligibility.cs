/*
 * Adapts the static OsHelper eligibility check to the IClientEligibility interface, returning its
 * flag-and-message tuple unchanged.
 */
using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Core.Enums;
using Patch.Management.Core.Helpers.Os;
using Patch.Management.Core.Models.Api;

namespace Patch.Management.Client.Processors.Service;

public class OsClientEligibility : IClientEligibility
{
    public Tuple<bool, string> IsClientAllowedForPackage(Host? clients, PackagePurpose purpose)
    {
        return OsHelper.IsClientAllowedForPackage(clients, purpose);
    }
}
