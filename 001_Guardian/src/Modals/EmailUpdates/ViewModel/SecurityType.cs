/*
 * Lists the mail connection security modes, each paired with a Description text for display; the
 * TypeConverterAttribute makes the named converter the one TypeDescriptor-based conversion uses
 * for this enum. Values are fixed explicitly from 0 to 10.
 */
using Guardian.Helpers;
using System.ComponentModel;

namespace Guardian.Modals.EmailUpdates.ViewModel
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum SecurityType
    {
        [Description("No SSL/TLS")]
        NoSSLTLS = 0,

        /// <summary>
        /// STARTTLS variants take 1 to 5 and the direct SSL/TLS modes 6 to 10.
        /// </summary>
        [Description("STARTTLS SSL v2.3")]
        STARTTLSSSLv23 = 1,

        [Description("STARTTLS SSL v3.0")]
        STARTTLSSSLv30 = 2,

        [Description("STARTTLS SSL v1.0")]
        STARTTLSSSLv10 = 3,

        [Description("STARTTLS SSL v1.1")]
        STARTTLSSSLv11 = 4,

        [Description("STARTTLS SSL v1.2")]
        STARTTLSSSLv12 = 5,

        [Description("SSL v2.3")]
        SSLv23 = 6,

        [Description("SSL v3")]
        SSLv30 = 7,

        [Description("TLS v1.0")]
        TLSv10 = 8,

        [Description("TLS v1.1")]
        TLSv11 = 9,

        [Description("TLS v1.2")]
        TLSv12 = 10
    }
}
