/*
 * Holds the server's computer list and per-computer facts in two VersionedCache instances and
 * finds the entry for the local machine. Every read passes the current snapshot version and the
 * caller's refresh flag to the cache, with a fetch delegate that calls the server client.
 * FindThisComputerAsync reads the list through the same cache and then picks one entry from it.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Helpers;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;

namespace Guardian.Services;

public class ComputersService : IComputersService
{
    private readonly IServerServiceClient _client;
    private readonly ISnapshotStore _snapshots;
    /// <summary>
    /// There is only one list, so every read uses the constant key true.
    /// </summary>
    private readonly VersionedCache<bool, IReadOnlyList<GuiComputer>> _computers = new();
    /// <summary>
    /// Facts are held per computer id, so each id has its own entry.
    /// </summary>
    private readonly VersionedCache<string, GuiComputerFacts> _facts = new();

    public ComputersService(IServerServiceClient client, ISnapshotStore snapshots)
    {
        _client = client;
        _snapshots = snapshots;
    }

    public Task<IReadOnlyList<GuiComputer>> GetComputersAsync(bool refresh = false, CancellationToken cancellationToken = default)
    {
        return _computers.GetAsync(
            key: true,
            version: SnapshotVersion(),
            refresh,
            fetch: async () => await _client.GetComputersAsync().ConfigureAwait(false),
            cancellationToken);
    }

    public Task<GuiComputerFacts?> GetFactsAsync(string computerId, bool refresh = false, CancellationToken cancellationToken = default)
    {
        return _facts.GetAsync(
            key: computerId,
            version: SnapshotVersion(),
            refresh,
            fetch: () => _client.GetComputerFactsAsync(computerId),
            cancellationToken);
    }

    public async Task<GuiComputer?> FindThisComputerAsync(bool refresh = false, CancellationToken cancellationToken = default)
    {
        var computers = await GetComputersAsync(refresh, cancellationToken).ConfigureAwait(false);

        return Find(computers);
    }

    private static GuiComputer? Find(IReadOnlyList<GuiComputer> computers)
    {
        // An entry with role "server" wins even when another entry's hostname equals this
        // machine's name. The hostname check trims the stored name and ignores case.
        var match = computers.FirstOrDefault(c => string.Equals(c.Role, "server", StringComparison.OrdinalIgnoreCase))
                    ?? computers.FirstOrDefault(c => string.Equals(c.Hostname?.Trim(), Environment.MachineName, StringComparison.OrdinalIgnoreCase));

        // A match whose id is null or empty is returned as null, so callers get either no computer
        // or one with a usable Id.
        return string.IsNullOrEmpty(match?.Id) ? null : match;
    }

    /// <summary>
    /// The version is null when the store is unreachable, has no current snapshot, or holds an
    /// empty version string.
    /// </summary>
    private string? SnapshotVersion() => _snapshots.IsReachable && _snapshots.Current?.Version is { Length: > 0 } version ? version : null;
}
