/*
 * Reads, saves and tests the mail update settings against the server. Each test posts through
 * RunTestAsync, which turns every answer, bad status, unreadable body or transport error into a
 * ConnectionTestResult. Each result has a short message for the screen and a details block for
 * diagnosis. Clean, ShortText and TestMailCause shape the server's text for these results, and
 * Failed builds the details.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.EmailUpdates;
using Guardian.Helpers;
using Guardian.Models.Settings;
using Guardian.Models.Updates;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

/// <summary>
/// Mail update sync against the server.
/// </summary>
public class EmailUpdateService : IEmailUpdateService
{
    // The server prefixes its own failed test mail with this. The part
    // behind it is the mail back-end's own reason and is what an
    // administrator has to act on; the rest of the sentence is noise.
    private const string TestMailFailedPrefix = "Sending test email failed - ";

    // How much of a server answer is kept in the details, and how long a
    // single line may get.
    private const int DetailsLength = 4000;
    /// <summary>
    /// Example: a chosen line of 200 characters is cut to its first 160 characters plus an
    /// ellipsis.
    /// </summary>
    private const int ShortLength = 160;

    private IServerServiceClient _client;

    public EmailUpdateService(IServerServiceClient client)
    {
        _client = client;
    }

    public async Task<EmailUpdatesSettings?> GetEmailUpdateSettings()
    {
        try
        {
            // Any exception from the request or deserialization is caught below and returns null,
            // so callers cannot tell a failure from a server answer of null.
            var settings = await _client.Get<EmailUpdatesSettings>("AntiVirus/GetEmailUpdateSettings");

            if (settings is null)
                return null;

            // A method type of 0 means no method is chosen yet. The settings are filled with POP3
            // and fixed default folder, sender and subject filters, replacing any
            // AdditionalSettings the server sent.
            if (settings.UpdateMethodType == 0)
            {
                settings.UpdateMethodType = UpdateSettings.Pop3;
                settings.AdditionalSettings = new AdditionalSetting
                {
                    UpdateServerSettings = new UpdateServerSettings
                    {
                        ExternalMailFolder = "c:\\nod32\\TC\\file"
                    },
                    AttachmentExportSettings = new AttachmentExportSettings
                    {
                        SenderFilter = "updates@vendor.example",
                        SubjectFilter = "AV updates"
                    },
                    ClientStateSendSettings = new ClientStateSendSettings(),
                    SmtpSettings = new SmtpSettings()
                };
            }

            // Callers always receive non-null identification settings.
            settings.IdentificationSettings ??= new IdentificationSettings();

            return settings;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> IsUpdateMethodConfigured()
    {
        // Reads the raw response instead of a typed Get and throws on a non-success status, so a
        // failed request is never mistaken for "not configured".
        using var response = await _client.Get("AntiVirus/GetEmailUpdateSettings");

        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"GET AntiVirus/GetEmailUpdateSettings → HTTP {(int)response.StatusCode} {response.StatusCode}.", null, response.StatusCode);

        // `null` parses fine and means nothing has been set up yet, which
        // is the answer this question exists for. Anything that is not
        // JSON or holds the wrong shape is a broken answer, never proof
        // that the method is set — a reading error must not send the
        // download screen onto the method dialog.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = document.RootElement;

        if (root.ValueKind == JsonValueKind.Null)
            return false;

        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException($"GET AntiVirus/GetEmailUpdateSettings returned {root.ValueKind}, not the update settings.");

        // The property name is matched ignoring case, and only a numeric, non-zero value counts.
        // Example: {"updateMethodType":2} gives true, while a value of 0, the string "2", or a
        // missing property gives false.
        return root.EnumerateObject().Any(method =>
               method.Name.Equals(nameof(EmailUpdatesSettings.UpdateMethodType), StringComparison.OrdinalIgnoreCase)
               && method.Value.ValueKind == JsonValueKind.Number
               && method.Value.GetInt32() != 0);
    }

    public async Task<HttpResponseMessage> SaveEmailUpdateSettings(EmailUpdatesSettings emailUpdatesSettings)
    {
        // Returns the raw response without checking its status. The caller reads and disposes it.
        return await _client.Request(HttpMethod.Post, "AntiVirus/SaveEmailUpdateSetup", content: emailUpdatesSettings);
    }

    public Task<ConnectionTestResult> ValidatePop3Mail(EmailUpdatesSettings emailUpdatesSettings)
    {
        return RunTestAsync("AntiVirus/ValidatePop3Mail", emailUpdatesSettings,
            failedText: "The server could not sign in to the mailbox.");
    }

    public Task<ConnectionTestResult> ValidateImapMail(EmailUpdatesSettings emailUpdatesSettings)
    {
        return RunTestAsync("AntiVirus/ValidateImapMail", emailUpdatesSettings,
            failedText: "The server could not sign in to the mailbox.");
    }

    public Task<ConnectionTestResult> ValidateDailyCredentials(IdentificationSettings identificationSettings)
    {
        return RunTestAsync("AntiVirus/ValidateDailyDownload", identificationSettings,
            failedText: "The download credentials did not work.");
    }

    public Task<ConnectionTestResult> SendTestEmail(EmailUpdatesSettings emailUpdatesSettings, string to)
    {
        // The recipient is escaped into the query string, and a null recipient is sent as an empty
        // value. TestMailCause replaces the default ShortText when the failure line is chosen.
        return RunTestAsync("AntiVirus/SendTestEmail", emailUpdatesSettings,
            failedText: "The server did not send the test mail.",
            query: $"?to={Uri.EscapeDataString(to ?? string.Empty)}",
            failureText: TestMailCause);
    }

    /// <summary>
    /// Example: "Sending test email failed - 550 mailbox unavailable" becomes "The test mail was
    /// not sent. 550 mailbox unavailable". The part after the prefix is not shortened. Text without
    /// the prefix goes through ShortText.
    /// </summary>
    internal static string? TestMailCause(string? serverMessage)
    {
        var cleaned = Clean(serverMessage);

        if (cleaned is null)
            return null;

        return cleaned.StartsWith(TestMailFailedPrefix, StringComparison.OrdinalIgnoreCase)
            ? "The test mail was not sent. " + cleaned[TestMailFailedPrefix.Length..]
            : ShortText(cleaned);
    }

    /// <summary>
    /// Only JSON errors and the listed transport errors are turned into results; any other
    /// exception reaches the caller. A success status with a body that reports failure still
    /// becomes a failed result.
    /// </summary>
    private async Task<ConnectionTestResult> RunTestAsync<T>(
        string endpoint, T content, string failedText, string? query = null, Func<string?, string?>? failureText = null)
        where T : class, new()
    {
        // Declared outside the try so the catch handlers can report whatever status and body
        // arrived before the error. Both stay null if the request itself failed.
        HttpStatusCode? status = null;
        string? body = null;

        try
        {
            using var response = await _client.Request(HttpMethod.Post, endpoint + query, content);

            status = response.StatusCode;
            body = await response.Content.ReadAsStringAsync();

            // A non-success status is reported with its code, and a non-blank body goes into the
            // details.
            if (!response.IsSuccessStatusCode)
                return Failed($"The server could not run the test (HTTP {(int)response.StatusCode}).",
                    endpoint, status, string.IsNullOrWhiteSpace(body) ? null : body);

            // A blank body skips deserialization and is reported the same way as a body that
            // deserializes to null.
            var result = string.IsNullOrWhiteSpace(body)
                ? null
                : JsonSerializer.Deserialize<ValidateCredentialsResponse>(body, JsonDefaults.CaseInsensitive);

            if (result is null)
                return Failed("The server sent an empty answer.", endpoint, status, null);

            // The success message is cleaned, falling back to "The test passed.". The details are
            // empty, and the license type is passed through.
            if (result.issuccessful)
                return new ConnectionTestResult(true, Clean(result.message) ?? "The test passed.", string.Empty, result.licenseType);

            // The short message comes from failureText, or ShortText when none is given, and falls
            // back to the fixed failedText when that yields null. The full raw server message goes
            // into the details.
            return Failed((failureText ?? ShortText)(result.message) ?? failedText, endpoint, status, result.message);
        }
        catch (JsonException error)
        {
            // Only deserialization throws here, so body holds the text that could not be parsed.
            return Failed("The server sent an answer that the console cannot read.", endpoint, status, body, error);
        }
        catch (Exception error) when (error is ServerUnreachableException or HttpRequestException or IOException or TaskCanceledException)
        {
            return Failed("The server service did not answer. Try again.", endpoint, status, body, error);
        }
    }

    /// <summary>
    /// The details hold the endpoint, the status or "no answer", the cleaned server message, the
    /// exception chain and the UTC time, one item per line, ending with the time.
    /// </summary>
    private static ConnectionTestResult Failed(
        string message, string endpoint, HttpStatusCode? status, string? serverMessage, Exception? error = null)
    {
        var details = new StringBuilder();

        details.AppendLine($"Endpoint: POST {endpoint}");
        details.AppendLine(status is { } code ? $"HTTP status: {(int)code} {code}" : "HTTP status: no answer");

        if (Clean(serverMessage) is { } wire)
        {
            // Example: a 5000-character message keeps its first 4000 characters plus an ellipsis.
            if (wire.Length > DetailsLength)
                wire = wire[..DetailsLength] + "…";

            details.AppendLine("Server message:");
            details.AppendLine(wire);
        }

        // Walks the InnerException chain from the outermost error. The first entry is labelled
        // Error and each deeper one Caused by.
        for (var cause = error; cause is not null; cause = cause.InnerException)
            details.AppendLine($"{(ReferenceEquals(cause, error) ? "Error" : "Caused by")}: {cause.GetType().Name}: {Clean(cause.Message)}");

        details.Append($"Time (UTC): {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}");

        return new ConnectionTestResult(false, VendorText.Strip(message), details.ToString());
    }

    /// <summary>
    /// Normalises CRLF to LF, trims the end of each line and runs it through VendorText.Strip,
    /// rejoins the lines with Environment.NewLine, then trims the whole. Blank input or a blank
    /// result gives null.
    /// </summary>
    private static string? Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var lines = text.Replace("\r\n", "\n").Split('\n');

        for (var n = 0; n < lines.Length; n++)
            lines[n] = VendorText.Strip(lines[n].TrimEnd());

        var cleaned = string.Join(Environment.NewLine, lines).Trim();

        return cleaned.Length == 0 ? null : cleaned;
    }

    // The server answer may span several lines; the one that reports a
    // failure is preferred, otherwise the first line is used.
    private static string? ShortText(string? text)
    {
        if (Clean(text) is not { } line)
            return null;

        // Splitting on Environment.NewLine matches how Clean rejoined the lines, and blank lines
        // are dropped. Clean's trimmed, non-empty result guarantees at least one entry, so
        // chosen[0] exists.
        var chosen = line.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Example: "Connecting\nLogin FAILED: bad password" yields "Login FAILED: bad password".
        var related = Array.Find(chosen, l => l.Contains("FAILED", StringComparison.OrdinalIgnoreCase)) ?? chosen[0];

        return related.Length <= ShortLength ? related : related[..ShortLength] + "…";
    }
}
