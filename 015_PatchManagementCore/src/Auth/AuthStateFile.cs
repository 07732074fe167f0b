using System.Text.Json;
using Patch.Management.Core.Json;

namespace Patch.Management.Core.Auth;

/// <summary>What the agent last learned about its site's LAN authentication.</summary>
public sealed class AuthState
{
    /// <summary>The mode of the LAN keys last stored; null before any.</summary>
    public string? LanMode { get; set; }
}

/// <summary>The <see cref="AuthState"/> file in the protected auth folder; changes are written whole.</summary>
public sealed class AuthStateFile
{
    public const string FileName = "auth-state.dat";
    private const string Purpose = "pm3:auth-state:v1";

    private readonly AuthFolder _folder;
    private readonly object _gate = new();

    public AuthStateFile(AuthFolder folder) => _folder = folder ?? throw new ArgumentNullException(nameof(folder));

    /// <summary>The stored state; a missing file, or one that does not open, reads as a new state.</summary>
    public AuthState Read()
    {
        lock (_gate)
        {
            if (_folder.TryRead(FileName, Purpose, out var bytes, out _) != AuthFileStatus.Ok) return new AuthState();
            try { return JsonSerializer.Deserialize<AuthState>(bytes, JsonOptions.Default) ?? new AuthState(); }
            catch (JsonException) { return new AuthState(); }
        }
    }

    /// <summary>Applies <paramref name="change"/> to the stored state and writes it back.</summary>
    public void Update(Action<AuthState> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        lock (_gate)
        {
            var state = Read();
            change(state);
            _folder.Write(FileName, Purpose, JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions.Default));
        }
    }
}
