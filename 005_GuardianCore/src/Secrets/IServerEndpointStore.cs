namespace Guardian.Core.Secrets;

public interface IServerEndpointStore
{
    string GetServerIp();

    string GetNetworkIp();

    void SetServerIp(string value);

    (IReadOnlyList<string> Hardened, IReadOnlyList<string> Skipped) RestrictToAdministrators();
}
