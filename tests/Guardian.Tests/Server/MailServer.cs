using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MimeKit;

namespace Guardian.Tests.Server;

/// <summary>
/// Debian's dovecot serving POP3 and IMAP on free loopback ports, with one mailbox (a Maildir the
/// test delivers to by writing files into it). .ci/run installs dovecot-pop3d and dovecot-imapd.
/// </summary>
public sealed class MailServer : IDisposable
{
    public const string User = "updates";
    public const string Password = "mailbox-secret";

    public int Port { get; }
    public int ImapPort { get; }
    private readonly string _root = Path.Combine(Path.GetTempPath(), "guardian-mail-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly string _maildir;
    private readonly Process _dovecot;

    public MailServer()
    {
        _maildir = Path.Combine(_root, "home", User, "Maildir");
        foreach (string sub in new[] { "new", "cur", "tmp" })
            Directory.CreateDirectory(Path.Combine(_maildir, sub));
        // The mailbox is read and written by dovecot's mail process, which runs as the user dovecot.
        foreach (string folder in Directory.GetDirectories(_root, "*", SearchOption.AllDirectories).Append(_root))
            File.SetUnixFileMode(folder, (UnixFileMode)0b111_111_111);

        var probe = new TcpListener(IPAddress.Loopback, 0);
        var imapProbe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        imapProbe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        ImapPort = ((IPEndPoint)imapProbe.LocalEndpoint).Port;
        probe.Stop();
        imapProbe.Stop();
        File.WriteAllText(Path.Combine(_root, "users"), $"{User}:{{PLAIN}}{Password}\n");
        File.WriteAllText(Path.Combine(_root, "dovecot.conf"), $$"""
            base_dir = {{_root}}/run
            state_dir = {{_root}}/state
            log_path = {{_root}}/dovecot.log
            protocols = pop3 imap
            listen = 127.0.0.1
            ssl = no
            disable_plaintext_auth = no
            first_valid_uid = 1
            default_internal_user = dovecot
            default_login_user = dovenull
            passdb {
              driver = passwd-file
              args = scheme=PLAIN {{_root}}/users
            }
            userdb {
              driver = static
              args = uid=dovecot gid=dovecot home={{_root}}/home/%u
            }
            mail_location = maildir:~/Maildir
            service pop3-login {
              inet_listener pop3 {
                port = {{Port}}
              }
            }
            service imap-login {
              inet_listener imap {
                port = {{ImapPort}}
              }
            }
            """);
        _dovecot = Process.Start(new ProcessStartInfo("/usr/sbin/dovecot", ["-F", "-c", Path.Combine(_root, "dovecot.conf")]));
        for (int i = 0; ; i++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                break;
            }
            catch (SocketException) when (i < 100 && !_dovecot.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Deliver(MimeMessage message)
    {
        string file = Path.Combine(_maildir, "new", Guid.NewGuid().ToString("N") + ".eml");
        message.WriteTo(file);
        File.SetUnixFileMode(file, (UnixFileMode)0b110_110_110);
    }

    public string[] Messages() => Directory.GetFiles(Path.Combine(_maildir, "new")).Concat(Directory.GetFiles(Path.Combine(_maildir, "cur"))).ToArray();

    public void Dispose()
    {
        _dovecot.Kill(entireProcessTree: true);
        _dovecot.WaitForExit();
        Directory.Delete(_root, recursive: true);
    }
}
