using System.Globalization;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Models;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// The backup commands of the status pipe as the view models ask them: one line built by
/// <see cref="TrayRequests"/>, the answer read as a <see cref="BackupTrayResponse"/>, a refusal or a
/// pipe failure turned into the user's words.
/// </summary>
public sealed class TrayClient(ITrayTransport transport)
{
    /// <summary>Sends one line; a null line (one the contract refused) is not sent.</summary>
    public async Task<Fetched<BackupTrayResponse>> SendAsync(string? line, CancellationToken ct = default)
    {
        if (line is null)
            return new(null, ConsoleText.Refusal("invalid_request"), "invalid_request");
        BackupTrayResponse? answer;
        try
        {
            answer = BackupTrayContract.Deserialize(await transport.ExchangeAsync(line, ct));
        }
        catch (PipeTransportException ex)
        {
            return new(null, PipeFailureText.Client(ex.Failure), ex.Failure.ToString());
        }
        if (answer is null)
            return new(null, PipeFailureText.Client(PipeFailure.BadAnswer), nameof(PipeFailure.BadAnswer));
        return answer.Ok ? new(answer) : new(answer, ConsoleText.Refusal(answer.Code), answer.Code);
    }

    /// <summary>The answer of a command that must be accepted; a refusal throws with its text.</summary>
    public async Task<BackupTrayResponse> RequireAsync(string? line)
    {
        var fetched = await SendAsync(line);
        return fetched.Ok ? fetched.Value! : throw new ConsoleRequestException(fetched.Error!, fetched.Code);
    }
}

/// <summary>The words and numbers the view models show.</summary>
internal static class ConsoleText
{
    /// <summary>The words of a refusal code of the backup commands.</summary>
    public static string Refusal(string? code) => code switch
    {
        "not_licensed" => "Backup is not licensed for this site.",
        "backup_unavailable" => "Backup is not active on this PC.",
        "server_unreachable" => "The PM server cannot be reached. Try again later.",
        "user_backup_now_off" => "Your administrator turned off Back up now.",
        "pause_too_long" => "That pause is longer than your administrator allows.",
        "not_found" => "It is no longer there. Refresh and try again.",
        "restore_mode_not_allowed" => "Your administrator does not allow this kind of restore.",
        "user_exclusions_off" => "Your administrator turned off leaving files out.",
        "busy" => "The PM client service is busy. Try again in a moment.",
        _ => "The PM client service refused this request."
    };

    /// <summary>A size as people read it: 0 B, 12 KB, 3.4 MB.</summary>
    public static string Size(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        for (; value >= 1024 && unit < units.Length - 1; unit++)
            value /= 1024;
        return (unit == 0 || value >= 10 ? value.ToString("0", CultureInfo.CurrentCulture)
            : value.ToString("0.0", CultureInfo.CurrentCulture)) + " " + units[unit];
    }

    /// <summary>A moment in the local time: the time alone today, else the day and time.</summary>
    public static string When(long ms)
    {
        var local = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        var time = local.ToString("t", CultureInfo.CurrentCulture);
        return local.Date == DateTime.Today ? time : local.ToString("d MMM yyyy", CultureInfo.CurrentCulture) + ", " + time;
    }
}
