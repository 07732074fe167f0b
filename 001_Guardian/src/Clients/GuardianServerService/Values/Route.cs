namespace Guardian.Clients.GuardianServerService.Values;

/// <summary>Routes of the server service, relative to the client's base address.</summary>
public static class Route
{
    public const string CredentialOptions = "StartupGui/GetCredentials";

    /// <summary>The route as the client sends it: relative, without a leading slash.</summary>
    public static string GetUri(string route) => route.TrimStart('/');
}
