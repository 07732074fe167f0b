using System.Text.Json;
using Microsoft.Extensions.Logging;
using Patch.Management.Core;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Clients.Interface;
using Patch.Management.Core.Helpers.Credentials;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models;

namespace Patch.Management.Server.Auth;

/// <summary>Keeps this agent's LAN keys current against the version the coordinator reports.
/// A cheap version compare runs in front of the fetch, so the keys are only
/// fetched when they changed.</summary>
public sealed class LanKeySyncService
{
	private readonly IHttpClientService _http;
	private readonly ICredentialsHelper _credentials;
	private readonly ILanKeyStore _lanKeys;
	private readonly IPmBackends _backends;
	private readonly AuthStateFile? _state;
	private readonly ILogger<LanKeySyncService> _logger;
	private readonly SemaphoreSlim _gate = new(1, 1);

	public LanKeySyncService(
		IHttpClientService http,
		ICredentialsHelper credentials,
		ILanKeyStore lanKeys,
		IPmBackends backends,
		AuthStateFile state,
		ILogger<LanKeySyncService> logger)
	{
		_http = http;
		_credentials = credentials;
		_lanKeys = lanKeys;
		_backends = backends;
		_state = state;
		_logger = logger;
	}

	/// <summary>Fetches the LAN keys when the version says they changed, keeps the stored set otherwise.
	/// Failures of the fetch are logged, not thrown.</summary>
	public async Task SyncIfChangedAsync(int? lanVersion, CancellationToken ct = default)
	{
		if (lanVersion is null)
			return;
		// One fetch at a time: a rotation must not be fetched twice in parallel. The one that finds the
		// gate taken skips its check, the running one carries it.
		if (!await _gate.WaitAsync(0, ct))
			return;
		try
		{
			var creds = _credentials.GetCredentials(PmBackendRole.Package);
			// Only ServiceSecret credentials fetch keys; any other scheme or no credentials leaves
			// the stored keys as they are.
			if (creds is not { Scheme: CredentialScheme.ServiceSecret })
				return;

			var stored = _lanKeys.Load(out var fileStatus);
			// The fetch is skipped only when a readable stored set already has the reported
			// version; a missing or unreadable file always forces a fetch.
			if (fileStatus == AuthFileStatus.Readable && stored is not null && stored.Version == lanVersion.Value)
				return;

			using var response = await _http.GetAsync(
				_backends.Packages.ApiBase + "/device/lan",
				creds);
			if (!response.IsSuccessStatusCode)
			{
				_logger.LogWarning("LAN key fetch answered {Status}", (int)response.StatusCode);
				return;
			}

			LanWire? wire;
			try
			{
				var body = await response.Content.ReadAsStringAsync(ct);
				wire = JsonSerializer.Deserialize<LanWire>(body, JsonOptions.Default);
			}
			catch (JsonException)
			{
				wire = null;
			}

			// A null key set means the body is missing fields or mismatched, treated like
			// unparsable JSON.
			var keys = wire?.ToKeySet();
			if (keys is null)
			{
				_logger.LogError(
					"LAN key fetch: the answer does not have the contract shape; the stored keys stay");
				return;
			}

			// The mode is written to the state file only after the keys are saved, so it never
			// names keys that were not stored.
			_lanKeys.Save(keys);
			_state?.Update(s => s.LanMode = keys.Mode);
			_logger.LogInformation(
				"LAN keys updated to version {Version} (mode {Mode}, {Count} key(s))",
				keys.Version,
				keys.Mode,
				keys.Keys.Count);
		}
		catch (Exception exception)
		when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			// LAN discovery degrades gracefully on a failed fetch.
			_logger.LogWarning("LAN key fetch failed: {Message}", exception.Message);
		}
		finally
		{
			_gate.Release();
		}
	}
}
