using System.Reflection;
using Patch.Management.Core.Helpers.Security.Authenticode;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>Ok: every file is signed as required. Unsigned: a build that does not require signatures (safe mode). Tampered: a file of a signed build failed.</summary>
public enum WuAgentIntegrityStatus
{
    Ok,
    Unsigned,
    Tampered,
}

public sealed class WuAgentIntegrityResult
{
    public WuAgentIntegrityStatus Status { get; init; }
    public string? Detail { get; init; }

    /// <summary>The code reported on the wire: ok, agent_unsigned or agent_integrity_failed.</summary>
    public string Code => Status switch
    {
        WuAgentIntegrityStatus.Ok => "ok",
        WuAgentIntegrityStatus.Unsigned => "agent_unsigned",
        _ => "agent_integrity_failed",
    };
}

/// <summary>The signature check of the agent's own files.</summary>
public static class WuAgentIntegrity
{
    /// <summary>
    /// Checks <paramref name="files"/> (names in <paramref name="directory"/>) and the further paths
    /// (blank ones skipped) against the signer policy. All verified gives Ok; otherwise a build that
    /// requires signatures is Tampered and any other is Unsigned, with the failing files as detail.
    /// </summary>
    public static WuAgentIntegrityResult Check(IAuthenticodeVerifier verifier, string directory, IReadOnlyList<string> files,
        IReadOnlyList<string?> paths, SignerPolicy policy, bool requireSigned)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        var all = files.Select(f => Path.Combine(directory, f))
            .Concat(paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => Path.GetFullPath(p!)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var failed = all.Where(path => !File.Exists(path) || !verifier.Verify(path, null, policy).Verified)
            .Select(path => Path.GetFileName(path) + (File.Exists(path) ? string.Empty : " (missing)"))
            .ToList();
        if (failed.Count == 0) return new WuAgentIntegrityResult { Status = WuAgentIntegrityStatus.Ok };
        var detail = $"{failed.Count} of {all.Count} files not verified: {string.Join(", ", failed.Take(10))}";
        return new WuAgentIntegrityResult
        {
            Status = requireSigned ? WuAgentIntegrityStatus.Tampered : WuAgentIntegrityStatus.Unsigned,
            Detail = detail,
        };
    }

    /// <summary>A build requires signed files when its assemblies are strong-named; a development build is not.</summary>
    public static bool RequireSigned(params Assembly[] assemblies) =>
        assemblies.Any(a => a.GetName().GetPublicKeyToken() is { Length: > 0 });
}
