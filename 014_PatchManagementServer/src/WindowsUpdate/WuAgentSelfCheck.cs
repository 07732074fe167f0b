using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Capabilities;
using Patch.Management.Core.Helpers.Security.Authenticode;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// The server's own WU startup check: the policy-root tables pinned in Core against the server's own
/// fingerprint, and the signatures on the server's own files. If either fails, the WU capability is
/// suppressed. Runs once; the result is kept for the lifetime of the host.
/// </summary>
public sealed class WuAgentSelfCheck
{
    private readonly ICapabilityProvider _capabilities;
    private readonly ILogger<WuAgentSelfCheck> _logger;
    private readonly Func<WuAgentIntegrityResult> _integrity;
    private readonly WuPolicyTrustStore _pinned;
    private readonly object _gate = new();
    private WuPolicyTrustStore? _store;

    /// <summary>
    /// Binds the real check: the Files list in the process directory, plus the process path and
    /// both assemblies, must be signed under the agent-package signer policy.
    /// </summary>
    public WuAgentSelfCheck(ICapabilityProvider capabilities, IAuthenticodeVerifier verifier, ILogger<WuAgentSelfCheck> logger)
        : this(capabilities, logger, WuPolicyTrustStore.Pinned, () =>
            WuAgentIntegrity.Check(verifier, AppContext.BaseDirectory, Files,
                [Environment.ProcessPath, typeof(WuAgentSelfCheck).Assembly.Location, typeof(WuPolicyTrustStore).Assembly.Location],
                SignerPolicies.AgentPackages,
                WuAgentIntegrity.RequireSigned(typeof(WuAgentSelfCheck).Assembly, typeof(WuPolicyTrustStore).Assembly)))
    {
    }

    /// <summary>
    /// Lets a caller supply the pinned store and the integrity check; each null argument throws.
    /// </summary>
    internal WuAgentSelfCheck(ICapabilityProvider capabilities, ILogger<WuAgentSelfCheck> logger, WuPolicyTrustStore pinned, Func<WuAgentIntegrityResult> integrity)
    {
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _pinned = pinned ?? throw new ArgumentNullException(nameof(pinned));
        _integrity = integrity ?? throw new ArgumentNullException(nameof(integrity));
    }

    /// <summary><see cref="WuAgentIntegrity"/> code of the files the server itself trusts as ground truth; null until <see cref="Run"/>.</summary>
    public string? Integrity { get; private set; }

    /// <summary>
    /// Runs the check on first access if it has not run yet, so the returned store is never null.
    /// </summary>
    public WuPolicyTrustStore TrustStore { get { Run(); return _store!; } }

    public void Run()
    {
        // The lock makes concurrent callers share one run; every later call returns at the null
        // check.
        lock (_gate)
        {
            if (_store is not null) { return; }

            var tablesMatch = WuStartupTables.Matches(_pinned);

            WuAgentIntegrityResult agent;
            // An exception from the check counts as Tampered, keeping the exception type and
            // message as detail.
            try { agent = _integrity(); }
            catch (Exception ex) { agent = new WuAgentIntegrityResult { Status = WuAgentIntegrityStatus.Tampered, Detail = ex.GetType().Name + ": " + ex.Message }; }

            Integrity = agent.Code;

            // The table match and the file status are judged separately; both can suppress the
            // same capability, each with its own reason.
            if (!tablesMatch)
            {
                _capabilities.Suppress("wu-inventory-v1", "policy_root_mismatch");
                _logger.LogError("WU suppressed: the policy root that Core pins does not match the server's own fingerprint ({Reason})", "policy_root_mismatch");
            }

            switch (agent.Status)
            {
                // Unsigned does not suppress the capability, but the store below still becomes
                // NotPinned.
                case WuAgentIntegrityStatus.Unsigned:
                    // A dev build is allowed to run in safe mode.
                    _logger.LogWarning("WU in safe mode ({Code}): {Detail}. The server decides with the A5 limits.", "agent_unsigned", agent.Detail!);
                    break;

                case WuAgentIntegrityStatus.Tampered:
                    _capabilities.Suppress("wu-inventory-v1", "agent_integrity_failed");
                    _logger.LogError("WU suppressed: the server's own files failed the signature check ({Reason}): {Detail}", "agent_integrity_failed", agent.Detail!);
                    break;
            }

            // The pinned store is used only when the tables match and the status is Ok; any other
            // outcome gives NotPinned.
            _store = tablesMatch && agent.Status == WuAgentIntegrityStatus.Ok ? _pinned : WuPolicyTrustStore.NotPinned;
        }
    }

    /// <summary>
    /// The server's own files whose signatures are checked.
    /// </summary>
    internal static readonly IReadOnlyList<string> Files =
    [
        "Patch.Management.Core.dll",        // signature-checked in the process directory
        "Patch.Management.Server.exe",
        "Patch.Management.Server.dll"
    ];
}

/// <summary>Runs the check once, on host start, not on the first call.</summary>
public sealed class WuAgentSelfCheckStartup : IHostedService
{
    private readonly WuAgentSelfCheck _check;
    public WuAgentSelfCheckStartup(WuAgentSelfCheck check) => _check = check;

    public Task StartAsync(CancellationToken cancellationToken) { _check.Run(); return Task.CompletedTask; }
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
