/*
 * Lists transport security choices: none, a STARTTLS upgrade, or implicit SSL or TLS, each by
 * protocol version. Each member's Description attribute holds its readable label.
 */
using System.ComponentModel;

namespace Guardian.Core.Enums;

public enum SecurityType
{
    /// <summary>
    /// NoSSLTLS is the first member and therefore the default zero value.
    /// </summary>
    [Description("No SSL/TLS")]
    NoSSLTLS,

    [Description("STARTTLS SSL v2.3")]
    STARTTLSSSLv23,

    [Description("STARTTLS SSL v3.0")]
    STARTTLSSSLv30,

    [Description("STARTTLS SSL v1.0")]
    STARTTLSSSLv10,

    [Description("STARTTLS SSL v1.1")]
    STARTTLSSSLv11,

    [Description("STARTTLS SSL v1.2")]
    STARTTLSSSLv12,

    [Description("SSL v2.3")]
    SSLv23,

    [Description("SSL v3")]
    SSLv30,

    [Description("TLS v1.0")]
    TLSv10,

    [Description("TLS v1.1")]
    TLSv11,

    [Description("TLS v1.2")]
    TLSv12
}
