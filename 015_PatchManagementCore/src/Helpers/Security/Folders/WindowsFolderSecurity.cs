using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Patch.Management.Core.Helpers.Security.Folders;

/// <summary>The Windows ACL of a protected folder: owned by Administrators, full control for SYSTEM and
/// Administrators, inheritance from the parent cut.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsFolderSecurity : IFolderSecurity
{
    private static readonly SecurityIdentifier System = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    public bool IsProtected(string path, out string? reason)
    {
        var security = new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        var owner = security.GetOwner(typeof(SecurityIdentifier));
        if (owner != System && owner != Administrators)
        {
            reason = $"owned by {owner}";
            return false;
        }
        if (!security.AreAccessRulesProtected)
        {
            reason = "inherits the rules of its parent";
            return false;
        }
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow
                && rule.IdentityReference != System && rule.IdentityReference != Administrators)
            {
                reason = $"open to {rule.IdentityReference}";
                return false;
            }
        }
        reason = null;
        return true;
    }

    public void Protect(string path)
    {
        var security = new DirectorySecurity();
        security.SetOwner(Administrators);
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { System, Administrators })
        {
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
        }
        new DirectoryInfo(path).SetAccessControl(security);
    }
}
