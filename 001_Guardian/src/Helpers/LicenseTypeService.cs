using System.ComponentModel;
using System.Runtime.CompilerServices;
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Clients.GuardianServerService.Models.Tools;
using Guardian.Clients.GuardianServerService.Values;
using Guardian.Stores.Interfaces;

namespace Guardian.Helpers;

/// <summary>
/// Process-wide knowledge of the license tier, shared by every window through bindings.
/// The tier is read from the activity snapshot's <c>license</c> element on every change of
/// the snapshot, and can also be resolved directly from the server's credential options.
///
/// The same snapshot brings the server's currently enforced update method
/// (<c>updateMethod</c>), taken over only when it came from the portal.
/// </summary>
public sealed class LicenseTypeService : INotifyPropertyChanged
{
    /// <summary>
    /// The Lazy instance is created once, thread-safely, and all bindings share it.
    /// </summary>
    private static readonly Lazy<LicenseTypeService> _instance = new(() => new LicenseTypeService());
    public static LicenseTypeService Instance => _instance.Value;

    private IServerServiceClient? _client;
    private ISnapshotStore? _snapshots;
    private LicenseTypeEnum? _licenseType;

    private LicenseTypeService()
    {
    }

    /// <summary>
    /// Feeds the service from the shared snapshot store: the current snapshot is read at
    /// once and again on every change.
    /// </summary>
    public void Connect(IServerServiceClient client, ISnapshotStore snapshots)
    {
        // Unhooks the previous store so a second Connect does not handle every change twice.
        if (_snapshots is not null)
            _snapshots.Changed -= OnSnapshotChanged;
        _client = client;
        _snapshots = snapshots;
        snapshots.Changed += OnSnapshotChanged;
        // Reads the current snapshot at once, without waiting for its first change.
        OnSnapshotChanged(snapshots, EventArgs.Empty);
    }

    /// <summary>
    /// Resolves the license tier directly from the server's credential options.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_client is null)
            return;
        try
        {
            // Without a captured context, the assignment below can run on a thread-pool thread and
            // raise PropertyChanged there.
            var license = await _client.Get<CredentialOptions>(Route.GetUri(Route.CredentialOptions)).ConfigureAwait(false);
            // A null response clears the tier. The next snapshot change overwrites whatever this
            // call set.
            LicenseType = license?.LicenseType;
        }
        catch (Exception)
        {
            // Informational only; a failed fetch leaves the current tier as it is.
        }
    }

    /// <summary>Copies the snapshot's license tier and portal-served update method.</summary>
    private void OnSnapshotChanged(object? sender, EventArgs e)
    {
        var current = _snapshots?.Current;
        // Without a snapshot, every value stays as it was.
        if (current is null)
            return;
        var tier = current.License?.Tier?.Trim();
        // IsElite and ServerUpdateMethod are set without a change notification. Only LicenseType
        // raises PropertyChanged.
        IsElite = string.Equals(tier, "Elite", StringComparison.OrdinalIgnoreCase);
        // A missing portal flag counts as not from the portal.
        ServerUpdateMethod = current.UpdateMethodFromPortal == true ? current.UpdateMethod : null;
        // Empty gives null and "Entry" gives Entry. Elite, Full and any unknown tier all map to
        // Full.
        LicenseType = string.IsNullOrEmpty(tier)
            ? null
            : string.Equals(tier, "Entry", StringComparison.OrdinalIgnoreCase)
                ? LicenseTypeEnum.Entry
                : LicenseTypeEnum.Full; // everything else, including the canonical Full tier, is the full-access family
    }

    public LicenseTypeEnum? LicenseType
    {
        get => _licenseType;
        set
        {
            // Notifies only on a real change, so an unchanged snapshot does not refresh bindings.
            if (_licenseType != value)
            {
                _licenseType = value;
                OnPropertyChanged(nameof(LicenseType));
            }
        }
    }

    /// <summary>
    /// Both flags are false while the tier is unknown. They raise no notification of their own.
    /// </summary>
    public bool IsEntry => LicenseType == LicenseTypeEnum.Entry;
    public bool IsKnownFull => LicenseType == LicenseTypeEnum.Full;

    /// <summary>The snapshot's Elite tier.</summary>
    public bool IsElite { get; private set; }

    /// <summary>
    /// The server's currently enforced update method when the snapshot's <c>updateMethod</c>
    /// came from the portal; null otherwise.
    /// </summary>
    public string? ServerUpdateMethod { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
