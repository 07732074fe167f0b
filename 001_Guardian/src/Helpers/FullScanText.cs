using Guardian.Models.Computers;

namespace Guardian.Helpers;

/// <summary>
/// Text of the computers window's full scan request - what the endpoint bar answers after
/// the request's outcome.
/// </summary>
public static class FullScanText
{
    /// <summary>The endpoint bar's feedback line after the request's outcome.</summary>
    public static string Of(FullScanRequest result) => result switch
    {
        FullScanRequest.Started => "Full scan requested. It runs on this computer in the background.",
        FullScanRequest.NotListed => "The server does not list this computer yet. Try again in a few minutes.",
        _ => "The server did not accept the scan request."
    };
}
