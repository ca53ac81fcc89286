/*
 * Starts a private dovecot IMAP server and runs the IMAP client against it over plain, STARTTLS
 * and implicit-TLS connections. DovecotServer builds a temp folder with a certificate, a password
 * file, a maildir root and a config. It then launches dovecot in the foreground and blocks until
 * the plain port accepts connections. xUnit creates the server once and hands it to every
 * ImapTests test through IClassFixture. Mailboxes persist between tests, so each test that stores
 * mail logs in as a user no other test uses and can count its messages from 1. Disposing the
 * fixture kills the server and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Ixsazo.Mail.Clients;
using Ixsazo.Mail.Clients.Graph;
using Ixsazo.Mail.Clients.Imap;
using Ixsazo.Mail.MailApi;
using Xunit;

namespace Tests;

/// <summary>
/// Debian's dovecot on two free loopback ports (IMAP with STARTTLS, IMAPS), with a config, a
/// self-signed certificate, users and maildirs of its own in a temp folder; stopped by process id.
/// Run as root: the mail processes switch to uid 65534.
/// </summary>
public sealed class DovecotServer : IDisposable
{
    /// <summary>
    /// Both ports are picked before the config is written, because the config embeds them.
    /// </summary>
    public readonly int ImapPort = FreePort(), ImapsPort = FreePort();
    private readonly string dir = Directory.CreateTempSubdirectory("dovecot").FullName;
    private readonly Process process;

    public DovecotServer()
    {
        // Mode 0755 lets all users read and traverse the folder, so dovecot processes running as
        // uid 65534 can reach the maildirs below it.
        File.SetUnixFileMode(dir, (UnixFileMode)0b111_101_101);
        // A one-day self-signed certificate for CN=localhost; clients accept it through the
        // callback in Client, so it never has to be trusted.
        Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout {dir}/key.pem -out {dir}/cert.pem");
        // Every user has the password "secret", which both Client and the Token provider send.
        File.WriteAllLines($"{dir}/passwd", new[] { "login", "append", "flags", "copy", "delete", "monitor" }.Select(u => u + ":{PLAIN}secret::::::"));
        Directory.CreateDirectory($"{dir}/mail");
        // The maildir root belongs to uid/gid 65534, the ids the userdb gives every user, so
        // dovecot can create each user's maildir under it.
        Run("chown", $"65534:65534 {dir}/mail");
        // disable_plaintext_auth = no lets the unencrypted SecurityOptions.None case log in.
        // Listing xoauth2 among the mechanisms is what the XOAUTH2 probe looks for. Auto-creating
        // Copies gives the copy test its target folder.
        File.WriteAllText($"{dir}/dovecot.conf", $$"""
            base_dir = {{dir}}/run
            state_dir = {{dir}}/state
            log_path = {{dir}}/dovecot.log
            protocols = imap
            listen = 127.0.0.1
            ssl = yes
            ssl_cert = <{{dir}}/cert.pem
            ssl_key = <{{dir}}/key.pem
            disable_plaintext_auth = no
            auth_mechanisms = plain xoauth2
            first_valid_uid = 1
            mail_location = maildir:{{dir}}/mail/%u
            passdb {
              driver = passwd-file
              args = scheme=PLAIN {{dir}}/passwd
            }
            userdb {
              driver = static
              args = uid=65534 gid=65534 home={{dir}}/mail/%u
            }
            namespace inbox {
              inbox = yes
              mailbox Copies {
                auto = create
              }
            }
            service imap-login {
              inet_listener imap {
                port = {{ImapPort}}
              }
              inet_listener imaps {
                port = {{ImapsPort}}
                ssl = yes
              }
            }
            """);
        // -F keeps dovecot in the foreground, so the started process is the server itself and its
        // id is what Dispose kills.
        process = Process.Start(new ProcessStartInfo("/usr/sbin/dovecot", $"-F -c {dir}/dovecot.conf") { RedirectStandardError = true })!;
        // Polls the plain port every 100 ms for about ten seconds. Once i reaches 100 or dovecot
        // has exited, the filter stops matching and the SocketException escapes the constructor,
        // failing the fixture.
        for (int i = 0; ; i++)
        {
            try { new TcpClient("127.0.0.1", ImapPort).Dispose(); return; }
            catch (SocketException) when (i < 100 && !process.HasExited) { Thread.Sleep(100); }
        }
    }

    /// <summary>A client of the given user; the test certificate is accepted.</summary>
    public ImapClient Client(string user, SecurityOptions security = SecurityOptions.None, int port = 0) =>
        new("127.0.0.1", port == 0 ? ImapPort : port, user, "secret", security) { ServerCertificateValidationCallback = (_, _, _, _) => true };

    /// <summary>
    /// Kills by process id, waits up to ten seconds for dovecot to exit, then deletes the temp
    /// folder with its logs and maildirs.
    /// </summary>
    public void Dispose()
    {
        Run("kill", process.Id.ToString());
        process.WaitForExit(10000);
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Binding port 0 makes the OS choose a free loopback port; the port is read back and released
    /// so dovecot can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Draining stderr before WaitForExit keeps the child from blocking on a full pipe, and a
    /// nonzero exit code throws, so setup stops at the failing step.
    /// </summary>
    private static void Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true })!;
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {args} failed");
    }
}

public class ImapTests : IClassFixture<DovecotServer>
{
    private readonly DovecotServer server;

    public ImapTests(DovecotServer server) => this.server = server;

    /// <summary>
    /// The fixed delivery time keeps each message's content the same on every run.
    /// </summary>
    private static OutlookMessage Message(string subject, string body) =>
        new("bob@example.com", "alice@example.com", subject, body) { DeliveryTime = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc) };

    [Theory]
    [InlineData(SecurityOptions.None, false)]
    [InlineData(SecurityOptions.SSLExplicit, false)]
    [InlineData(SecurityOptions.SSLImplicit, true)]
    public async Task N3_LogsInOverPlainStartTlsAndImplicitTls(SecurityOptions security, bool implicitTlsPort)
    {
        // Only the implicit-TLS case dials the IMAPS port; the plain and STARTTLS cases pass 0 and
        // get the plain port.
        using var client = server.Client("login", security, implicitTlsPort ? server.ImapsPort : 0);
        await client.ConnectAndAuthenticateAsync();
        Assert.Equal("INBOX", (await client.SelectFolderAsync("INBOX")).Name);
    }

    [Fact]
    public async Task N3_WrongPasswordIsRefused()
    {
        using var client = server.Client("login");
        client.Password = "wrong";
        var error = await Assert.ThrowsAsync<ImapException>(() => client.ConnectAndAuthenticateAsync());
        // A refused login surfaces as an ImapException carrying the server's NO status.
        Assert.Equal(ImapStatusCode.No, error.StatusCode);
        // The socket stays open after the refusal; a second try must log in again, not pass.
        await Assert.ThrowsAsync<ImapException>(() => client.ConnectAndAuthenticateAsync());
    }

    [Fact]
    public async Task N3_XOAuth2IsAdvertisedAndLogsIn()
    {
        // The probe has no credentials; it only asks whether the mechanism is advertised.
        using (var probe = new ImapClient("127.0.0.1", server.ImapPort) { SecurityOptions = SecurityOptions.None })
            Assert.True(await probe.SupportsXOAuth2Async("XOAUTH2"));

        // Without an oauth2 passdb, dovecot checks the bearer token against the user's password.
        using var client = server.Client("login");
        // The provider returns "secret", the user's password, as the bearer token.
        client.TokenProvider = new Token();
        await client.ConnectAndAuthenticateAsync();
        await client.SelectFolderAsync("INBOX");
    }

    [Fact]
    public async Task N3_SelectsReadOnlyAndUnselects()
    {
        using var client = server.Client("login");
        Assert.True((await client.SelectFolderAsync("INBOX", readOnly: true)).ReadOnly);
        await client.DeselectFolderAsync();
        // After deselecting, CurrentFolder is the empty string, not null.
        Assert.Equal(string.Empty, client.CurrentFolder);
    }

    [Fact]
    public async Task N3_AppendsTwoMessagesAndFetchesThemBack()
    {
        using var client = server.Client("append");
        var first = Message("First", "Grüße aus Köln – naïve café");
        // The append user's INBOX starts empty, so the two appends come back as "1" and "2"; this
        // covers both the synchronous and asynchronous paths.
        Assert.Equal("1", client.AppendMessage(first));
        Assert.Equal("2", await client.AppendMessageAsync(Message("Second", "Second body"), "INBOX"));

        // The literal's size counts bytes, so the non-ASCII text is read whole and no further
        // (reading past it would wait for a tagged line that was already taken).
        string raw = await client.FetchRawEmlAsync(1).WaitAsync(TimeSpan.FromSeconds(10));
        // Both sides get the same line endings, so only content is compared.
        Assert.Equal(first.ToEml().ReplaceLineEndings(), raw.ReplaceLineEndings());
        Assert.Equal("Second body", (await client.FetchMessageAsync(2)).Body.Trim());
    }

    [Fact]
    public async Task N3_SetsAndClearsSeen()
    {
        using var client = server.Client("flags");
        client.AppendMessage(Message("One", "1"));
        client.AppendMessage(Message("Two", "2"));
        // SELECT names the first unseen message ([UNSEEN n]).
        async Task<int> FirstUnseen() => (await client.SelectFolderAsync("INBOX")).UnseenMessageCount;

        // Both messages start unseen, so the first unseen is 1. Marking 1 read moves it to 2, and
        // clearing the flag brings it back to 1.
        Assert.Equal(1, await FirstUnseen());
        client.SetMessageFlags(1, ImapMessageFlags.IsRead);
        Assert.Equal(2, await FirstUnseen());
        client.RemoveMessageFlags(1, ImapMessageFlags.IsRead);
        Assert.Equal(1, await FirstUnseen());
    }

    [Fact]
    public async Task N3_CopiesAndMovesToAnotherFolder()
    {
        using var client = server.Client("copy");
        client.AppendMessage(Message("One", "1"));
        client.AppendMessage(Message("Two", "2"));
        // Copy and move act on the selected folder, so INBOX is selected first.
        await client.SelectFolderAsync("INBOX");

        client.CopyMessage(1, "Copies");
        client.MoveMessage(2, "Copies");

        // INBOX held 1 and 2. The copy leaves 1 in place and the move takes 2 out, so INBOX keeps
        // one message and Copies holds the copy of 1 plus 2.
        Assert.Equal(1, (await client.SelectFolderAsync("INBOX")).TotalMessageCount);
        Assert.Equal(2, (await client.SelectFolderAsync("Copies")).TotalMessageCount);
    }

    [Fact]
    public async Task N3_DeletesUndeletesAndExpunges()
    {
        using var client = server.Client("delete");
        client.AppendMessage(Message("One", "first body"));
        client.AppendMessage(Message("Two", "second body"));
        await client.SelectFolderAsync("INBOX");

        // Message 2 gets Seen and Flagged first, so the check below can tell whether undelete
        // touched other flags.
        client.SetMessageFlags(2, ImapMessageFlags.IsRead | ImapMessageFlags.Flagged);

        client.DeleteMessage(1);
        client.DeleteMessage(2);
        client.UndeleteMessage(2);
        // At the expunge only message 1 still carries \Deleted, so one message remains and it
        // becomes sequence number 1.
        client.CommitDeletes();

        Assert.Equal(1, (await client.SelectFolderAsync("INBOX")).TotalMessageCount);
        // Delete and undelete add and remove \Deleted only; the other flags stay.
        client.SendLine("f FETCH 1 FLAGS");
        var flags = new ImapMessageFlags(client.ReadLine().Split("FLAGS")[1]);
        // Consumes the tagged completion line, so the next command does not read it as its own
        // reply.
        client.ReadLine();
        Assert.True(flags.IsSeen && flags.IsFlagged && !flags.IsDeleted);
        Assert.Contains("second body", await client.FetchRawEmlAsync(2));
    }

    [Fact]
    public async Task N3_MonitoringReportsAMessageAppendedByAnotherClient()
    {
        using var watcher = server.Client("monitor");
        watcher.PollingInterval = TimeSpan.FromMilliseconds(200);
        // Continuations run asynchronously, so the awaiting test does not resume inside the
        // monitor's callback. TrySetResult tolerates the callback firing more than once.
        var reported = new TaskCompletionSource<ImapMonitorEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        int errors = 0;
        // The error handler may run on another thread, so the count is incremented atomically.
        watcher.StartMonitoring("INBOX", (_, args) => { reported.TrySetResult(args); return Task.CompletedTask; },
            (_, _) => { Interlocked.Increment(ref errors); return Task.CompletedTask; });

        // A second connection as the same user appends the message the watcher must notice.
        using (var other = server.Client("monitor"))
            other.AppendMessage(Message("New", "news"));

        var report = await reported.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // A lost connection fails each round, once per polling interval, not in a busy loop.
        watcher.Disconnect();
        // One second at 200 ms allows about five failing rounds; the bound of 10 below leaves
        // slack but rejects a tight retry loop.
        await Task.Delay(1000);
        watcher.StopMonitoring();
        Assert.Equal(1, report.MessageCount);
        Assert.Equal("INBOX", report.FolderName);
        Assert.InRange(errors, 1, 10);
    }

    /// <summary>
    /// Returns the shared password for both the synchronous and asynchronous calls, whatever
    /// forceRefresh is.
    /// </summary>
    private sealed class Token : ITokenProvider
    {
        public string? GetAccessToken(bool forceRefresh = false) => "secret";

        public Task<string?> GetAccessTokenAsync(bool forceRefresh = false, CancellationToken token = default) => Task.FromResult<string?>("secret");
    }
}
