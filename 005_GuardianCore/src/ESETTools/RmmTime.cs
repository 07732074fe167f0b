/*
 * Turns endpoint timestamp text into UTC, or null when the text is blank or every parse fails. It
 * tries the fixed format, then invariant culture, then current culture, and reads kindless results
 * as the endpoint's wall time.
 */
using System.Globalization;

namespace Guardian.Core.ESETTools;

public static class RmmTime
{
    public const string Format = "yyyy-MM-dd HH-mm-ss";

    public static DateTime? Parse(string? text, TimeZoneInfo endpointZone)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        if (!DateTime.TryParseExact(text.Trim(), Format, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime parsed))
        {
            if (!DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces, out parsed))
            {
                if (!DateTime.TryParse(text.Trim(), CultureInfo.CurrentCulture,
                        DateTimeStyles.AllowWhiteSpaces, out parsed))
                    return null;
            }
        }

        // Text carrying an offset parses as Local kind and is converted back to UTC here, so only
        // kindless results use the endpoint zone.
        return parsed.Kind switch
        {
            DateTimeKind.Utc => parsed,
            DateTimeKind.Local => parsed.ToUniversalTime(),
            _ => ToUtcUnspecified(parsed, endpointZone)
        };
    }

    private static DateTime ToUtcUnspecified(DateTime naiveEndpointLocal, TimeZoneInfo endpointZone)
    {
        try
        {
            return TimeZoneInfo.ConvertTimeToUtc(naiveEndpointLocal, endpointZone ?? TimeZoneInfo.Local);
        }
        catch (ArgumentException)
        {
            // ConvertTimeToUtc rejects wall times that fall in a daylight-saving gap. This
            // fallback subtracts the base offset and ignores daylight saving, so with +02:00 a
            // 10:00 reading becomes 08:00 UTC.
            var offset = (endpointZone ?? TimeZoneInfo.Local).BaseUtcOffset;
            return DateTime.SpecifyKind(naiveEndpointLocal - offset, DateTimeKind.Utc);
        }
    }
}
