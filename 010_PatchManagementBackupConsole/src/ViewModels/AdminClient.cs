using System.Text.Json;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Models;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// The admin pipe as the server-mode pages ask it: one request built by <see cref="AdminRequests"/>,
/// the answer read as a <see cref="BackupAdminResponse"/>, a refusal or a pipe failure turned into the
/// administrator's words.
/// </summary>
public sealed class AdminClient(IAdminTransport transport)
{
    /// <summary>Sends one request; one that was not built is not sent.</summary>
    public async Task<Fetched<BackupAdminResponse>> SendAsync(AdminRequest request, CancellationToken ct = default)
    {
        if (!request.Ok)
            return new(null, request.Error, "invalid_request");
        BackupAdminResponse? answer;
        try
        {
            answer = BackupJson.Deserialize<BackupAdminResponse>(await transport.ExchangeAsync(request.Bytes!, ct));
        }
        catch (PipeTransportException ex)
        {
            return new(null, PipeFailureText.Admin(ex.Failure), ex.Failure.ToString());
        }
        catch (JsonException)
        {
            answer = null;
        }
        if (answer is null)
            return new(null, PipeFailureText.Admin(PipeFailure.BadAnswer), nameof(PipeFailure.BadAnswer));
        return answer.Ok ? new(answer) : new(answer, Refusal(answer.Code), answer.Code);
    }

    /// <summary>The answer of a request that must be accepted; a refusal throws with its text.</summary>
    public async Task<BackupAdminResponse> RequireAsync(AdminRequest request)
    {
        var fetched = await SendAsync(request);
        return fetched.Ok ? fetched.Value! : throw new ConsoleRequestException(fetched.Error!, fetched.Code);
    }

    /// <summary>The words of a refusal code of the admin pipe.</summary>
    public static string Refusal(string? code) => code switch
    {
        "not_found" => "It is no longer there, or it is not in the state for this. Refresh and try again.",
        "invalid_value" => "The PM server does not take this value for the setting.",
        "audit_unavailable" => "The PM server cannot write its backup audit log, so it changed nothing. See the server's log.",
        "backup_unavailable" => "The backup store of the PM server is not ready.",
        _ when code?.StartsWith("restart_failed", StringComparison.Ordinal) == true =>
            "The PM server service could not be restarted" + (code.Length > 16 ? ": " + code[16..].Trim() : "."),
        _ => "The PM server refused this request (" + code + ")."
    };
}
