using Guardian.Core.Enums;
using MailKit.Security;

namespace Guardian.Server.Service.Helpers;

/// <summary>Mail settings of the antivirus update as MailKit takes them.</summary>
public class AntiVirusHelper
{
    /// <summary>The socket options of a security type: none, STARTTLS, or SSL/TLS on connect.</summary>
    public SecureSocketOptions GetSocketOptionsFromSecurityType(SecurityType securityType) => securityType switch
    {
        SecurityType.NoSSLTLS => SecureSocketOptions.None,
        SecurityType.STARTTLSSSLv23 or SecurityType.STARTTLSSSLv30 or SecurityType.STARTTLSSSLv10
            or SecurityType.STARTTLSSSLv11 or SecurityType.STARTTLSSSLv12 => SecureSocketOptions.StartTls,
        _ => SecureSocketOptions.SslOnConnect,
    };
}
