using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Guardian.Server.Service.Helpers;

/// <summary>
/// Sends a test mail with the given SMTP settings under an overall deadline. A
/// CancellationTokenSource deadline covers the DNS lookup, the connection to each
/// resolved address, the greeting, the login and the send, so a server that never
/// answers cannot keep the test running.
/// </summary>
internal static class SmtpTestMail
{
    /// <summary>Default overall deadline of a test.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(25);

    /// <summary>
    /// Stages of a test, in the order they run; the stage current at a failure decides which
    /// explanation Describe gives.
    /// </summary>
    public enum Step
    {
        Resolving,
        Connecting,
        Greeting,
        Authenticating,
        Sending
    }

    /// <summary>
    /// Sends the test mail to the given host and port and reports the outcome.
    /// </summary>
    /// <param name="host">SMTP server, DNS name or IP address as entered in the dialog.</param>
    /// <param name="port">SMTP port as entered in the dialog.</param>
    /// <param name="security">Connection security.</param>
    /// <param name="credentials">User name and password; absent when the server needs no login.</param>
    /// <param name="message">Test mail with sender, recipient and subject.</param>
    /// <param name="timeout">Overall deadline; see <see cref="Timeout"/> for the default.</param>
    /// <param name="cancellationToken">Stops the test early, for example when the window closes.</param>
    /// <returns>Success flag, or a description of what went wrong.</returns>
    public static async Task<(bool Ok, string? Detail)> SendAsync(
        string host,
        int port,
        SecureSocketOptions security,
        (string UserName, string Password)? credentials,
        MimeMessage message,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // Linked to the caller's token so that closing the window stops the test as well as the
        // deadline does.
        CancellationTokenSource? deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            deadline.CancelAfter(timeout);
            CancellationToken token = deadline.Token;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Starts at Resolving so that an exception from the DNS lookup is explained as a name
            // problem.
            Step step = Step.Resolving;
            // Holds the socket until the SMTP client takes it over; the outer finally disposes
            // whatever is still held here.
            Socket? connected = null;
            try
            {
                // The addresses are resolved up front so that each one gets its
                // share of the deadline.
                IPAddress[] addresses = OrderAddresses(await Dns.GetHostAddressesAsync(host, token));
                step = Step.Connecting;
                SocketException? lastFailure = null;
                // Stops at the first address that connects; later addresses are never tried once
                // one succeeds.
                for (int i = 0; i < addresses.Length && connected == null; i++)
                {
                    // A per-attempt linked token limits this address to its share.
                    using CancellationTokenSource attempt =
                        CancellationTokenSource.CreateLinkedTokenSource(token);
                    // The share is taken from what is left of the deadline, not from the full
                    // timeout, so slow failures shrink later shares. With 25 s and three
                    // addresses, the first gets about 8.3 s; if it fails after 2 s, the second
                    // gets 11.5 s.
                    attempt.CancelAfter(AttemptBudget(timeout - stopwatch.Elapsed, addresses.Length - i));
                    Socket candidate = new(addresses[i].AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        await candidate.ConnectAsync(new IPEndPoint(addresses[i], port), attempt.Token);
                        connected = candidate;
                    }
                    catch (SocketException ex)
                    {
                        candidate.Dispose();
                        lastFailure = ex;
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        // The attempt's own share ran out while the overall deadline
                        // still stands: the next address gets a turn, and a failure
                        // is reported as a timeout.
                        candidate.Dispose();
                        // A timed-out attempt is recorded as a TimedOut socket error, which
                        // Describe reads as a connection timeout.
                        lastFailure = new SocketException((int)SocketError.TimedOut);
                    }
                    catch
                    {
                        // Everything else, including a cancelled test, ends the
                        // attempts and is handled by the classification below.
                        candidate.Dispose();
                        throw;
                    }
                }

                // An empty address list leaves the loop without any attempt, so the name is
                // reported as not found.
                if (connected == null)
                {
                    throw lastFailure ?? new SocketException((int)SocketError.HostNotFound);
                }

                // MailKit's default timeout would outlast the deadline.
                using SmtpClient smtp = new()
                {
                    Timeout = (int)timeout.TotalMilliseconds
                };
                // From here on, a failure before the login is explained as a greeting or TLS
                // problem, not as a connect problem.
                step = Step.Greeting;
                await smtp.ConnectAsync(connected, host, port, security, token);
                // Cleared only after ConnectAsync succeeds; if it throws, the finally still
                // disposes the socket.
                connected = null; // the client owns the socket now
                // No credentials means no AUTH command at all, so a server that requires login
                // fails at the send step instead.
                if (credentials is { } login)
                {
                    step = Step.Authenticating;
                    await smtp.AuthenticateAsync(login.UserName, login.Password, token);
                }

                step = Step.Sending;
                // Called after login, because the capabilities come from the server's EHLO reply
                // during connect.
                WithoutPipelining(smtp);
                await smtp.SendAsync(message, token);
                await smtp.DisconnectAsync(quit: true, token);
                return (true, null);
            }
            catch (Exception ex)
            {
                // Only the caller's token decides "cancelled"; a deadline expiry cancels the
                // linked token, but is reported as a timeout.
                return (false, Describe(step, ex, host, port, timeout, cancellationToken.IsCancellationRequested));
            }
            finally
            {
                // Disposes the socket unless the client has taken it over.
                connected?.Dispose();
            }
        }
        finally
        {
            deadline?.Dispose();
        }
    }

    /// <summary>Clears the server's PIPELINING capability so the client sends its commands one at a time.</summary>
    /// <param name="smtp">Freshly connected client; call before the message is sent.</param>
    public static void WithoutPipelining(SmtpClient smtp)
    {
        // Only the client's view of the capabilities changes; the server is not told anything.
        smtp.Capabilities &= ~SmtpCapabilities.Pipelining;
    }

    /// <summary>IPv4 addresses ahead of the rest — with OrderBy's stable sort, each family keeps its order.</summary>
    internal static IPAddress[] OrderAddresses(IPAddress[] addresses) =>
        addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToArray();

    /// <summary>One address's share of the overall deadline.</summary>
    /// <remarks>
    /// With a single address left the remaining budget is the attempt's own; otherwise
    /// the remaining budget is split equally among the addresses left.
    /// </remarks>
    internal static TimeSpan AttemptBudget(TimeSpan remaining, int addressesLeft) =>
        remaining <= TimeSpan.Zero
            ? TimeSpan.FromMilliseconds(1) // already out of time: keep CancelAfter well-defined
            : addressesLeft > 1
                ? TimeSpan.FromTicks(remaining.Ticks / addressesLeft)
                : remaining;

    /// <summary>Checks the dialog's current values the way the send would, without touching the network.</summary>
    /// <param name="sender">Sender address.</param>
    /// <param name="to">Recipient address.</param>
    /// <param name="cc">CC address; empty when none is set.</param>
    /// <param name="host">SMTP server as typed in the dialog.</param>
    /// <param name="port">SMTP port as typed in the dialog.</param>
    /// <param name="loginRequired">Whether the server needs a login.</param>
    /// <param name="user">Login user name.</param>
    /// <param name="portNumber">Receives the parsed port when it is one.</param>
    /// <returns>A problem description, or null when the values are usable.</returns>
    public static string? SettingsProblem(
        string? sender,
        string? to,
        string? cc,
        string? host,
        string? port,
        bool loginRequired,
        string? user,
        out int portNumber)
    {
        // Stays 0 on every early return, so the caller must use it only when the result is null.
        portNumber = 0;
        if (string.IsNullOrWhiteSpace(sender))
        {
            return "The sender address is empty. Fill in Sender.";
        }
        // Trimmed before parsing, so blanks around an address typed in the dialog are accepted.
        if (!MailboxAddress.TryParse(sender.Trim(), out _))
        {
            return $"The sender address \"{sender.Trim()}\" is not a valid mail address.";
        }
        if (string.IsNullOrWhiteSpace(to))
        {
            return "The recipient address is empty.";
        }
        if (!MailboxAddress.TryParse(to.Trim(), out _))
        {
            return $"The recipient address \"{to.Trim()}\" is not a valid mail address.";
        }
        // CC is optional: an empty or blank value passes, and only a non-blank value must parse.
        if (!string.IsNullOrWhiteSpace(cc) && !MailboxAddress.TryParse(cc.Trim(), out _))
        {
            return $"The CC address \"{cc.Trim()}\" is not a valid mail address.";
        }
        if (string.IsNullOrWhiteSpace(host))
        {
            return "The SMTP server is empty.";
        }
        // int.TryParse with null gives false, so a missing port gets the same message as a
        // non-numeric one. Port 0 is rejected, because it cannot be a server port.
        if (!int.TryParse(port?.Trim(), out portNumber) || portNumber is < 1 or > 65535)
        {
            return $"The SMTP port \"{port?.Trim()}\" is not a port number (1-65535).";
        }
        // A user name is required, but an empty password is allowed.
        if (loginRequired && string.IsNullOrWhiteSpace(user))
        {
            return "The SMTP server needs a login, but the user name is empty.";
        }
        return null;
    }

    /// <summary>Turns the failure of a test into a sentence that names the cause.</summary>
    /// <param name="step">Where the failure happened.</param>
    /// <param name="exception">The failure itself.</param>
    /// <param name="host">DNS name or IP address of the mail server.</param>
    /// <param name="port">SMTP port.</param>
    /// <param name="timeout">The overall deadline, for the timeout messages.</param>
    /// <param name="cancelled">True when the test was stopped by the window, not by a failure.</param>
    /// <returns>A description for the dialog.</returns>
    public static string Describe(Step step, Exception exception, string host, int port, TimeSpan timeout, bool cancelled = false)
    {
        string server = $"{host}:{port}";
        int seconds = (int)timeout.TotalSeconds;
        // Checked first, so a window close during any step never shows a timeout or a server
        // error.
        if (cancelled)
        {
            return "The test was cancelled.";
        }
        // OperationCanceledException / TimeoutException: the deadline. A socket
        // timeout reads like a connection timeout as well.
        bool deadline = exception is OperationCanceledException or TimeoutException
            || (exception is SocketException { SocketErrorCode: SocketError.TimedOut });
        // Sending is the default case, so any step not listed here is explained as a send failure.
        switch (step)
        {
            case Step.Resolving:
                if (deadline)
                {
                    return $"The mail server name {host} could not be resolved within {seconds} s. The DNS server is slow or cannot be reached.";
                }
                // Other DNS errors keep the system's own message, because they do not mean the
                // name is missing.
                return exception is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData }
                    ? $"The mail server name {host} could not be found (DNS). Check the address."
                    : $"The mail server name {host} could not be resolved: {exception.Message}";
            case Step.Connecting:
                if (deadline)
                {
                    return $"No connection to {server} within {seconds} s. A firewall may block it, or the address or port is wrong.";
                }
                // Connecting can also see DNS-style errors, because the last recorded socket
                // failure is thrown as is.
                return exception switch
                {
                    // An unknown name can also come back as TryAgain or NoData.
                    SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData } =>
                        $"The mail server name {host} could not be found (DNS). Check the address.",
                    SocketException { SocketErrorCode: SocketError.ConnectionRefused } =>
                        $"{server} refused the connection: no mail server listens on that port.",
                    SocketException { SocketErrorCode: SocketError.NetworkUnreachable or SocketError.HostUnreachable } =>
                        $"{server} cannot be reached from this computer (no route).",
                    _ => $"Could not connect to {server}: {exception.Message}"
                };
            case Step.Greeting:
                if (deadline)
                {
                    // The peer accepted the connection but never sent an SMTP greeting.
                    return $"Connected to {server}, but the mail server sent no greeting within {seconds} s. Check that this is the SMTP port and that the security setting matches it.";
                }
                if (exception is SslHandshakeException)
                {
                    return $"The TLS handshake with {server} failed. Check the security setting (SSL/TLS or STARTTLS) for this port.";
                }
                // A 4xx/5xx reply at connect time means the server is reachable but refuses this
                // client.
                if (exception is SmtpCommandException bannerRefusal)
                {
                    return $"The mail server at {server} refused the connection: {bannerRefusal.Message}";
                }
                if (exception is SmtpProtocolException or IOException)
                {
                    return $"{server} did not answer like a mail server: {exception.Message}";
                }
                return $"Could not start the mail session with {server}: {exception.Message}";
            case Step.Authenticating:
                if (deadline)
                {
                    return $"The mail server at {server} did not answer the login within {seconds} s.";
                }
                if (exception is MailKit.Security.AuthenticationException)
                {
                    return "The mail server rejected the user name or password.";
                }
                // MailKit raises NotSupportedException when the server advertises no AUTH
                // mechanism.
                if (exception is NotSupportedException)
                {
                    return "The mail server does not offer a login. Turn off authentication, or check the security setting.";
                }
                return $"The login on {server} failed: {exception.Message}";
            default:
                if (deadline)
                {
                    return $"The mail server at {server} did not confirm the test mail within {seconds} s.";
                }
                return exception switch
                {
                    SmtpCommandException { ErrorCode: SmtpErrorCode.SenderNotAccepted } rejected =>
                        $"The mail server refused the sender address: {rejected.Message}",
                    SmtpCommandException { ErrorCode: SmtpErrorCode.RecipientNotAccepted } rejected =>
                        $"The mail server refused the recipient address: {rejected.Message}",
                    SmtpCommandException rejected =>
                        $"The mail server refused the test mail: {rejected.Message}",
                    _ => $"Sending the test mail to {server} failed: {exception.Message}"
                };
        }
    }
}
