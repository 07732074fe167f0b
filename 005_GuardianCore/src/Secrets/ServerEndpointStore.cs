using Guardian.Core.Helpers.File;

namespace Guardian.Core.Secrets;

public static class ServerEndpointStoreExtensions
{
    public static bool TryGetServerIp(this IServerEndpointStore store, out string serverIp)
    {
        serverIp = store.GetServerIp();
        // Whitespace-only content counts as not set.
        return !string.IsNullOrWhiteSpace(serverIp);
    }
}

/// <summary>
/// Resolves the server IP and network IP from the serverIp.txt and
/// networkIp.txt files in the given install directory.
/// </summary>
public sealed class ServerEndpointStore : IServerEndpointStore
{
    private const string ServerIpKey = "ServerIp";

    private readonly IConfigStore _config;
    private readonly Helpers.File.IFileHelper _fileHelper;
    private readonly string _serverIpPath;
    private readonly string _networkIpPath;

    public ServerEndpointStore(IConfigStore config, Helpers.File.IFileHelper fileHelper, string assemblyDir)
    {
        _config = config;
        _fileHelper = fileHelper;
        _serverIpPath = System.IO.Path.Combine(assemblyDir, "serverIp.txt");
        _networkIpPath = System.IO.Path.Combine(assemblyDir, "networkIp.txt");
    }

    public string GetServerIp() => Read(_serverIpPath);

    public string GetNetworkIp() => Read(_networkIpPath);

    public void SetServerIp(string value)
    {
        _fileHelper.WriteAllText(_serverIpPath, value ?? "");
        // The file is now the source of truth, so any older registry copy of ServerIp is removed;
        // failure to remove it is ignored.
        DropStaleRegistryValue(ServerIpKey);
    }

    // Revokes non-admin write access on the two IP files; returns the files
    // that were hardened and those that failed, with the error message.
    public (IReadOnlyList<string> Hardened, IReadOnlyList<string> Skipped) RestrictToAdministrators()
    {
        var hardened = new List<string>();
        var skipped = new List<string>();
        foreach (var file in new[] { _serverIpPath, _networkIpPath })
        {
            try
            {
                // Missing files are skipped silently; a file counts as hardened only when the
                // helper reports success.
                if (_fileHelper.Exists(file) && _fileHelper.RevokeNonAdminWrite(file))
                    hardened.Add(file);
            }
            catch (Exception ex)
            {
                skipped.Add($"{file}: {ex.Message}");
            }
        }

        return (hardened, skipped);
    }

    private string Read(string filePath)
    {
        // A missing file or null content both read as "", so callers test for emptiness rather
        // than null.
        return _fileHelper.Exists(filePath)
            ? _fileHelper.ReadAllText(filePath)?.Trim() ?? ""
            : "";
    }

    private void DropStaleRegistryValue(string key)
    {
        try
        {
            _config?.Delete(key);
        }
        catch
        {
            // Swallow: the value file holds the current setting.
        }
    }
}

/// <summary>
/// --save-server-ip payload: validates the given management address and
/// writes it to the serverIp.txt and networkIp.txt files.
/// </summary>
public static class ServerPinFiles
{
    public const string SaveArgument = "--save-server-ip";
    public const int Saved = 0;
    public const int InvalidAddress = 2;
    public const int WriteFailed = 3;

    public static bool IsValidIPv4(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var parts = value.Split('.');
        return parts.Length == 4 && parts.All(p =>
            int.TryParse(p, out var v) && v is >= 0 and <= 255 && !(p.Length > 1 && p[0] == '0') &&
            p.Length <= 3 && p.All(char.IsAsciiDigit));
    }
    // Strips all whitespace, including trailing newlines.
    public static string Normalize(string value) => System.Text.RegularExpressions.Regex.Replace(value ?? "", @"\s+", string.Empty);

    /// <summary>
    /// Returns the address when the arguments are exactly
    /// --save-server-ip followed by an address; otherwise null.
    /// </summary>
    public static string? AddressToSave(string[] args)
    {
        // Any extra or missing argument means this is not a save request.
        if (args == null || args.Length != 2) return null;
        if (!string.Equals(args[0], SaveArgument, StringComparison.OrdinalIgnoreCase)) return null;
        return args[1];
    }

    /// <summary>
    /// Writes both pin files; returns Saved / InvalidAddress /
    /// WriteFailed.
    /// </summary>
    public static int Write(string installDir, string address)
    {
        address = Normalize(address);
        if (!IsValidIPv4(address)) return InvalidAddress;
        try
        {
            // The server file is written first; if the second write fails, the two files can hold
            // different addresses.
            System.IO.File.WriteAllText(System.IO.Path.Combine(installDir, "serverIp.txt"), address);
            System.IO.File.WriteAllText(System.IO.Path.Combine(installDir, "networkIp.txt"), address);
            return Saved;
        }
        // Access denied is left to the caller; other I/O errors map to WriteFailed.
        catch (UnauthorizedAccessException) { throw; }
        catch (System.IO.IOException) { return WriteFailed; }
    }
}
