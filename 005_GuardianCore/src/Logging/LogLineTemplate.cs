using System.Globalization;

namespace Guardian.Core.Logging;

public static class LogLineTemplate
{
    // Serilog output template used for every log line.
    public const string Text = "{Timestamp:yyyy-MM-dd HH:mm:ss,fff zzz} [{ThreadId}] {Level:u3} {SourceContext} - {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// Invariant culture keeps the timestamp digits and separators in the template identical
    /// whatever the host's regional settings are.
    /// </summary>
    public static readonly IFormatProvider FormatProvider = CultureInfo.InvariantCulture;
}
