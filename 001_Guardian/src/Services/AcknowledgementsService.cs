/*
 * Returns acknowledgements for a requested span of days by handing a versioned cache the day count
 * as key, the snapshot store's current version, the caller's refresh flag and a delegate that
 * fetches from the server client. The version ties cached lists to the snapshot the console
 * currently holds.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Helpers;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;

namespace Guardian.Services;

public class AcknowledgementsService : IAcknowledgementsService
{
	private readonly IServerServiceClient _client;
	private readonly ISnapshotStore _snapshots;

	private readonly VersionedCache<int, IReadOnlyList<GuiAcknowledgement>> _acknowledgements = new();

	public AcknowledgementsService(IServerServiceClient client, ISnapshotStore snapshots)
	{
		_client = client;
		_snapshots = snapshots;
	}

	public Task<IReadOnlyList<GuiAcknowledgement>> GetAcknowledgementsAsync(
		int days,
		bool refresh = false,
		CancellationToken cancellationToken = default)
	{
		return _acknowledgements.GetAsync(
			days,
			SnapshotVersion(),
			refresh,
			async () => await _client.GetAcknowledgementsAsync(days).ConfigureAwait(false),
			cancellationToken);
	}

	/// <summary>
	/// Yields null when the snapshot store is unreachable, holds no snapshot, or reports a null or
	/// empty version; otherwise it yields that version string.
	/// </summary>
	private string? SnapshotVersion() =>
		_snapshots.IsReachable && _snapshots.Current?.Version is { Length: > 0 } version ? version : null;
}
