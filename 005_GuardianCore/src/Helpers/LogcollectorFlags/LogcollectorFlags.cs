namespace Guardian.Core.Helpers.LogcollectorFlags;

/// <summary>
/// Turns the combined <see cref="FlagEnum"/> value the server sends into the log collector's target list:
/// the names of the set flags, comma-separated, in bit order (e.g. "Proc,EvLogApp").
/// </summary>
public class LogcollectorFlags : ILogcollectorFlags
{
    /// <summary>The collector's command-line switch that the target list follows.</summary>
    private const string Header = "/Targets:";

    /// <summary>
    /// Bits that name no flag are ignored; no flag set gives "" (with the header, the header alone).
    /// </summary>
    public string FlagContent(long value, bool header = false)
    {
        var names = Enum.GetValues<FlagEnum>()
            .Where(flag => (value & (long)flag) != 0)
            .Select(flag => flag.ToString());
        var content = string.Join(",", names);
        return header ? Header + content : content;
    }
}
