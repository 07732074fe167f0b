/*
 * Reads detection lists from the server through a VersionedCache keyed by the request arguments.
 * Each read passes the current snapshot version and the caller's refresh flag.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Helpers;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;

namespace Guardian.Services;

public class DetectionsService : IDetectionsService
{
    private readonly IServerServiceClient _client;
    private readonly ISnapshotStore _snapshots;
    /// <summary>
    /// Each distinct argument set is its own entry. For example, (7, "x", 50) and (7, "x", 100) are
    /// fetched and held separately.
    /// </summary>
    private readonly VersionedCache<(int days, string kind, int limit), IReadOnlyList<GuiDetection>> _detections = new();

    public DetectionsService(IServerServiceClient client, ISnapshotStore snapshots)
    {
        _client = client;
        _snapshots = snapshots;
    }

    public Task<IReadOnlyList<GuiDetection>> GetDetectionsAsync(int days, string kind, int limit, bool refresh = false, CancellationToken cancellationToken = default)
    {
        var key = (days, kind, limit);

        return _detections.GetAsync(
            key,
            version: SnapshotVersion(),
            refresh,
            fetch: async () => await _client.GetDetectionsAsync(days, kind, limit).ConfigureAwait(false),
            cancellationToken);
    }

    /// <summary>
    /// The version is null when the store is unreachable, has no current snapshot, or holds an
    /// empty version string.
    /// </summary>
    private string? SnapshotVersion() => _snapshots.IsReachable && _snapshots.Current?.Version is { Length: > 0 } version ? version : null;
}
