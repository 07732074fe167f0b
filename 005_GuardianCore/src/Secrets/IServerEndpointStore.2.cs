namespace Guardian.Core.Secrets;

public interface IServerEndpointStore
{
    string GetServerIp();

    string GetNetworkIp();

    void SetServerIp(string value);

    (IReadOnlyList<string> AppliedSids, IReadOnlyList<string> SkippedSids) RestrictToAdministrators();
}
