namespace Guardian.Server.Service.Processors.Interfaces;

public interface IEsetProtectProcessor
{
    /// <summary>
    /// The management agent's install_config.ini for a client that reached this server at
    /// <paramref name="serverIp"/>.
    /// </summary>
    Task<HttpResponseMessage> GetConfigFile(string serverIp, string hostName);
}
