/*
 * Integration tests of the SMTP client against a local aiosmtpd server, plus an MX lookup test
 * against a local dnsmasq. SmtpServerFixture writes a Python script, makes a throwaway certificate
 * with openssl, starts the script on a free loopback port and waits until it prints ready. It then
 * exposes the folder the script writes received messages into. All tests in the class share one
 * server and one inbox, so every test sends under its own subject and reads its messages back by
 * that subject. Tools holds the port and process helpers used by both fixtures.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ixsazo.Mail.Clients;
using Ixsazo.Mail.Clients.Smtp;
using Ixsazo.Mail.Crypto.Dkim;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;
using Ixsazo.Mail.Tools.Verifications;
using Xunit;

namespace Tests;

/// <summary>
/// Debian's aiosmtpd on a free 127.0.0.1 port, run by a controller script of the tests: AUTH
/// (user/secret) is required, STARTTLS uses a certificate made by openssl, "refused@" recipients
/// get 550, a client that says EHLO as "bare.…" gets a last reply line of the code alone, and each
/// message is written to a folder with its envelope recipients and TLS state.
/// </summary>
public sealed class SmtpServerFixture : IDisposable
{
    /// <summary>
    /// The DATA handler writes to a .tmp file and renames it, so a reader never sees half a
    /// message; it numbers files by the count already present. handled=False lets the server answer
    /// the AUTH outcome itself.
    /// </summary>
    private const string Script = """
        import os, ssl, sys, threading
        from aiosmtpd.controller import Controller
        from aiosmtpd.smtp import AuthResult, LoginPassword

        port, folder, cert, key = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]

        class Handler:
            async def handle_RCPT(self, server, session, envelope, address, options):
                if address.startswith('refused@'):
                    return '550 5.1.1 No such user'
                envelope.rcpt_tos.append(address)
                return '250 OK'

            async def handle_EHLO(self, server, session, envelope, hostname, responses):
                session.host_name = hostname
                if hostname.startswith('bare.'):
                    responses[-1] = '250'
                return responses

            async def handle_DATA(self, server, session, envelope):
                name = os.path.join(folder, '%d.eml' % len(os.listdir(folder)))
                head = 'X-Envelope-To: %s\r\nX-Tls: %s\r\n' % (', '.join(envelope.rcpt_tos), session.ssl is not None)
                with open(name + '.tmp', 'wb') as f:
                    f.write(head.encode() + envelope.original_content)
                os.rename(name + '.tmp', name)
                return '250 Message accepted'

        def authenticate(server, session, envelope, mechanism, data):
            ok = isinstance(data, LoginPassword) and data.login == b'user' and data.password == b'secret'
            return AuthResult(success=ok, handled=False)

        tls = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
        tls.load_cert_chain(cert, key)
        Controller(Handler(), hostname='127.0.0.1', port=port, tls_context=tls, authenticator=authenticate,
                   auth_require_tls=False, auth_required=True).start()
        print('ready', flush=True)
        threading.Event().wait()
        """;

    private readonly Process _server;

    /// <summary>
    /// Temporary root that holds the script, the certificate, the key and the inbox; tests also put
    /// their own data files and pickup folder here.
    /// </summary>
    public string Folder { get; }

    public int Port { get; }

    public SmtpServerFixture()
    {
        Folder = Directory.CreateTempSubdirectory("smtp").FullName;
        string inbox = Directory.CreateDirectory(Path.Combine(Folder, "inbox")).FullName;
        string script = Path.Combine(Folder, "smtpd.py");
        File.WriteAllText(script, Script);
        string cert = Path.Combine(Folder, "cert.pem"), key = Path.Combine(Folder, "key.pem");
        // A self-signed RSA certificate for localhost, valid for one day, with an unencrypted key
        // (-nodes), which the script loads for STARTTLS.
        Tools.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout {key} -out {cert}");
        Port = Tools.FreePort();
        _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"{script} {Port} {inbox} {cert} {key}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Error output is read and thrown away in the background, so the server never blocks on a
        // full pipe.
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        // Waits at most 30 seconds for the script's first line, which is printed only after
        // Controller.start has bound the port.
        var ready = _server.StandardOutput.ReadLineAsync();
        if (!ready.Wait(TimeSpan.FromSeconds(30)) || ready.Result != "ready")
        {
            // The constructor cleans up itself, because a fixture that throws during construction
            // never exists to be disposed.
            Dispose();
            throw new InvalidOperationException("aiosmtpd did not start (is python3-aiosmtpd installed?)");
        }
    }

    /// <summary>
    /// The received messages, each with its X-Envelope-To and X-Tls headers.
    /// </summary>
    public List<MailMessage> Received(string subject)
        => Directory.GetFiles(Path.Combine(Folder, "inbox"), "*.eml").Select(f => { using var s = File.OpenRead(f); return MailMessage.Load(s); }).Where(m => m.Subject == subject).ToList();

    /// <summary>
    /// Raw text, needed where the exact received bytes matter; Single requires exactly one message
    /// with that subject line.
    /// </summary>
    public string RawReceived(string subject)
        => Directory.GetFiles(Path.Combine(Folder, "inbox"), "*.eml").Select(File.ReadAllText).Single(t => t.Contains("Subject: " + subject + "\r\n"));

    /// <summary>
    /// Every client accepts any server certificate, since the fixture's certificate is self-signed;
    /// the default EHLO name does not start with "bare.", so the code-only reply is seen only by a
    /// test that changes it.
    /// </summary>
    public SmtpClient Client(SecurityOptions security = SecurityOptions.None, string password = "secret")
        => new SmtpClient("127.0.0.1", Port, "user", password, security)
        {
            ClientHostName = "client.corp.lan",
            ServerCertificateValidationCallback = (_, _, _, _) => true
        };

    public void Dispose()
    {
        // An InvalidOperationException from either call is swallowed, so the process handle is
        // still released and the folder still removed.
        try { _server.Kill(); _server.WaitForExit(5000); } catch (InvalidOperationException) { }
        _server.Dispose();
        Directory.Delete(Folder, true);
    }
}

internal static class Tools
{
    public static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port; the listener is stopped at once and
        // the number is handed to the caller to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void Run(string file, string arguments)
    {
        // Reads all of standard error before WaitForExit so the child cannot stall on a full pipe;
        // a nonzero exit code throws with that text.
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardError = true })!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {error}");
    }
}

/// <summary>
/// IClassFixture makes xUnit build one server for all tests in this class and dispose it after the
/// last one.
/// </summary>
public class SmtpTests : IClassFixture<SmtpServerFixture>
{
    private readonly SmtpServerFixture _server;

    public SmtpTests(SmtpServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public void N1_SendsMessageWithCcAndAttachmentAfterAuth()
    {
        // The second line starts with a dot, which SMTP must dot-stuff on the way out and the
        // server unstuff; the body has to come back exactly.
        var message = new MailMessage("alice@corp.lan", "bob@corp.lan", "Report", "Numbers attached.\r\n.hidden dot");
        message.CC.Add("carol@corp.lan");
        message.Attachments.Add(new MailApiAttachment("report.bin", new byte[] { 9, 8, 7 }, "application/octet-stream"));
        var sent = new List<MailMessage>();
        using var client = _server.Client();
        // Raised once for each message sent, with the very instance that was passed to Send.
        client.SucceededSending += (_, e) => sent.Add(e.Message);

        // Works before Connect; the wrong-password test shows it returns false when the server
        // refuses AUTH.
        Assert.True(client.ValidateCredentials());
        client.Connect();
        client.Noop();
        client.Send(message);

        MailMessage received = Assert.Single(_server.Received("Report"));
        // The script joins the envelope recipients with commas, To first, then Cc.
        Assert.Equal("bob@corp.lan, carol@corp.lan", received.Headers["X-Envelope-To"]);
        // With SecurityOptions.None no STARTTLS happens, and the script records a session without
        // TLS.
        Assert.Equal("False", received.Headers["X-Tls"]);
        Assert.Equal("Numbers attached.\r\n.hidden dot", received.Body);
        Assert.Equal(new byte[] { 9, 8, 7 }, Assert.Single(received.Attachments).Data);
        Assert.Same(message, Assert.Single(sent));
    }

    [Fact]
    public void N1_ReplyOfTheCodeAloneEndsTheReply()
    {
        // The server ends its EHLO reply with a line of the code alone.
        using var client = _server.Client();
        client.ClientHostName = "bare.corp.lan";
        // A 5-second timeout turns a client that keeps waiting for more reply lines into a failure
        // instead of a hang.
        client.Timeout = 5000;

        client.Send(new MailMessage("alice@corp.lan", "bob@corp.lan", "Bare", "Code only."));

        Assert.Single(_server.Received("Bare"));
    }

    [Fact]
    public void N1_WrongPasswordIsRefused()
    {
        using var client = _server.Client(password: "wrong");

        Assert.False(client.ValidateCredentials());
    }

    [Fact]
    public async Task N1_StartTlsSendsDkimAndSmimeSignedMessage()
    {
        using var alice = CryptoTests.MakeCertificate("alice");
        using var bob = CryptoTests.MakeCertificate("bob");
        using var dkim = DkimSigner.Create("mail", "corp.lan");
        using var publicKey = RSA.Create();
        publicKey.ImportFromPem(dkim.ExportPublicKeyPem());
        // SSLExplicit upgrades the plain connection with STARTTLS, which the script records in
        // X-Tls.
        using var client = _server.Client(SecurityOptions.SSLExplicit);
        await client.ConnectAsync();
        await client.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(10));
        client.DkimSigner = dkim;
        client.SmimeSigningCertificate = alice;
        // The encryption collection holds the recipient's certificate reloaded from its raw bytes,
        // so it carries no private key.
        client.SmimeEncryptionCertificates = new X509Certificate2Collection(X509CertificateLoader.LoadCertificate(bob.RawData));

        await client.SendAsync("alice@corp.lan", "bob@corp.lan", "Sealed", "Only for Bob.");

        MailMessage received = Assert.Single(_server.Received("Sealed"));
        Assert.Equal("True", received.Headers["X-Tls"]);
        // The public key comes from the signer, and the raw stored message still verifies even
        // though the server prepended two headers.
        Assert.Equal(DkimValidationStatus.Success, DkimVerifier.Verify(_server.RawReceived("Sealed"), publicKey).Status);
        // Decrypting needs the recipient's private key; CheckSignature returns the signer's
        // certificate.
        MailMessage opened = received.Decrypt(bob);
        Assert.Equal("Only for Bob.", opened.Body);
        Assert.Equal("CN=alice", Assert.Single(opened.CheckSignature()).Subject);
    }

    [Fact]
    public void N1_RefusedRecipientRaisesFailedRecipientException()
    {
        var failures = new List<Exception>();
        using var client = _server.Client();
        client.FailedSending += (_, e) => failures.Add(e.Exception);

        // With every recipient refused nothing is delivered, and the exception maps the 550 reply
        // to MailboxUnavailable.
        var all = Assert.Throws<SmtpFailedRecipientsException>(() => client.Send("alice@corp.lan", "refused@corp.lan", "Nobody", "x"));
        // A semicolon separates the recipients; the accepted one still gets the message.
        var some = Assert.Throws<SmtpFailedRecipientsException>(() => client.Send("alice@corp.lan", "refused@corp.lan; dan@corp.lan", "Partly", "x"));

        Assert.Equal("refused@corp.lan", Assert.Single(all.InnerExceptions).FailedRecipient);
        Assert.Equal(SmtpStatusCode.MailboxUnavailable, all.StatusCode);
        Assert.Equal("refused@corp.lan", Assert.Single(some.InnerExceptions).FailedRecipient);
        Assert.Empty(_server.Received("Nobody"));
        Assert.Equal("dan@corp.lan", Assert.Single(_server.Received("Partly")).Headers["X-Envelope-To"]);
        // FailedSending fires once per failed Send, with the same exception instance that was
        // thrown.
        Assert.Equal(new Exception[] { all, some }, failures);

        // A message with no recipient fails after MAIL FROM; the next one in the batch still goes.
        var noOne = new MailMessage("alice@corp.lan", "bob@corp.lan", "No one", "x");
        noOne.To.Clear();
        // Sent as a batch: the failure is collected in Failed instead of being thrown.
        var batch = client.Send(noOne, new MailMessage("alice@corp.lan", "dan@corp.lan", "After no one", "x"));
        Assert.IsType<InvalidOperationException>(Assert.Single(batch.Failed).Value);
        Assert.Single(_server.Received("After no one"));
    }

    [Fact]
    public void N1_OutlookMessageWithOnlyDisplayToGoesToThatAddress()
    {
        var message = new OutlookMessage { Subject = "Display only", Body = "x" };
        // The address field is empty, and the display name holds the address that the envelope
        // uses.
        message.Recipients.Add(new MailApiRecipient(string.Empty, "dan@corp.lan"));
        using var client = _server.Client();

        client.Send(message);

        Assert.Equal("dan@corp.lan", Assert.Single(_server.Received("Display only")).Headers["X-Envelope-To"]);
    }

    [Fact]
    public void N1_SendFromPstFolderSendsEveryMessage()
    {
        string path = Path.Combine(_server.Folder, "outbox.pst");
        using (var pst = OutlookDataFile.Create(path))
        {
            DataFolder outbox = pst.RootFolder.AddSubFolder("Outbox");
            for (int i = 0; i < 3; i++)
                outbox.AddMessage(new MailMessage("alice@corp.lan", "bob@corp.lan", "Queued " + i, "Body " + i).ToMapiMessage());
            pst.Save();
        }
        var progress = new List<(int, int)>();
        using var client = _server.Client();

        SendMessagesResult result;
        using (var pst = OutlookDataFile.FromFile(path))
            result = client.SendFromPstFolder(pst, "Outbox", (current, total, _) => progress.Add((current, total)));

        Assert.Equal(3, result.Succeeded.Count);
        Assert.Empty(result.Failed);
        Assert.Equal(new[] { (1, 3), (2, 3), (3, 3) }, progress);
        for (int i = 0; i < 3; i++)
            Assert.Equal("Body " + i, Assert.Single(_server.Received("Queued " + i)).Body);
    }

    [Fact]
    public void N1_PickupDirectoryWritesEmlFiles()
    {
        string folder = Path.Combine(_server.Folder, "pickup");
        // No server is involved; each message becomes a file in the pickup folder.
        using var client = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = folder };

        client.Send("alice@corp.lan", "bob@corp.lan", "Picked up", "Later.");

        // The folder did not exist before Send, and now it holds exactly one .eml file.
        using var stream = File.OpenRead(Assert.Single(Directory.GetFiles(folder, "*.eml")));
        MailMessage written = MailMessage.Load(stream);
        Assert.Equal("Picked up", written.Subject);
        Assert.Equal("bob@corp.lan", Assert.Single(written.To).Address);
        // Pickup delivery never opens a connection.
        Assert.False(client.IsConnected);
    }
}

/// <summary>
/// MX lookup against Debian's dnsmasq on 127.0.0.1:53; every query names 127.0.0.1 and a domain
/// the local server answers, or a reserved name that is refused before any query.
/// </summary>
public class MxTests
{
    [Fact]
    public void N6_MxRecordsComeBackByPreference()
    {
        string folder = Directory.CreateTempSubdirectory("dns").FullName;
        string pidFile = Path.Combine(folder, "dnsmasq.pid"), log = Path.Combine(folder, "queries.log");
        // dnsmasq returns once its socket is bound, and leaves the daemon's id in the pid file.
        Tools.Run("dnsmasq", $"--conf-file=/dev/null --no-resolv --no-hosts --listen-address=127.0.0.1 --bind-interfaces --port=53 --user=root "
            + $"--pid-file={pidFile} --log-queries --log-facility={log} --mx-host=corp.lan,backup.corp.lan,20 --mx-host=corp.lan,mail.corp.lan,10");
        // Needed so the daemon can be stopped in the finally block, since the command returned
        // without waiting for it.
        using var dns = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim()));
        try
        {
            // Results come back by ascending preference, 10 before 20, even though they were
            // configured in the opposite order; a trailing dot on the domain is accepted.
            Assert.Equal(new[] { "mail.corp.lan", "backup.corp.lan" }, DnsMxResolver.ResolveMxRecords("corp.lan.", new[] { "127.0.0.1" }, 3000));
            // .test is a reserved name, so it is refused before any query; the log check below
            // shows no query for it reached the server.
            Assert.Empty(DnsMxResolver.ResolveMxRecords("mail.test", new[] { "127.0.0.1" }, 3000));
        }
        finally
        {
            dns.Kill();
            dns.WaitForExit(5000);
        }
        string queries = File.ReadAllText(log);
        Directory.Delete(folder, true);
        // The query log shows the name without the trailing dot.
        Assert.Contains("query[MX] corp.lan from 127.0.0.1", queries);
        Assert.DoesNotContain("mail.test", queries);
    }
}
