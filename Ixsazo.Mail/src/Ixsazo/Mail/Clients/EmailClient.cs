using System.Net.Security;
using System.Net.Sockets;

namespace Ixsazo.Mail.Clients;

/// <summary>
/// Abstract base class for email clients with shared connection logic
/// </summary>
public abstract class EmailClient : IDisposable
{
    protected TcpClient? _tcpClient;
    protected Stream? _stream;
    protected StreamReader? _reader;
    protected StreamWriter? _writer;
    private bool _disposed;

    /// <summary>
    /// Gets or sets the email server hostname
    /// </summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the email server port
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// Gets the default port for this protocol (unencrypted)
    /// </summary>
    public abstract int DefaultPort { get; }

    /// <summary>
    /// Gets the default port for this protocol (SSL/TLS)
    /// </summary>
    public abstract int DefaultSslPort { get; }

    /// <summary>
    /// Gets or sets the username for authentication
    /// </summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the password for authentication
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the security mode
    /// </summary>
    public SecurityOptions SecurityOptions { get; set; } = SecurityOptions.Auto;

    /// <summary>
    /// Gets or sets the connection timeout in milliseconds
    /// </summary>
    public int Timeout { get; set; } = 30000;

    /// <summary>
    /// Gets or sets the SSL/TLS certificate validation callback
    /// </summary>
    public RemoteCertificateValidationCallback? ServerCertificateValidationCallback { get; set; }

    /// <summary>
    /// Gets or sets the optional token provider
    /// </summary>
    public Graph.ITokenProvider? TokenProvider { get; set; }

    /// <summary>
    /// Gets whether the client is currently connected
    /// </summary>
    public bool IsConnected => _tcpClient != null && _tcpClient.Connected;

    protected EmailClient()
    {
    }

    protected EmailClient(string host)
    {
        Host = host;
    }

    protected EmailClient(string host, int port) : this(host)
    {
        Port = port;
    }

    protected EmailClient(string host, string username, string password) : this(host)
    {
        Username = username;
        Password = password;
    }

    protected EmailClient(string host, int port, string username, string password) : this(host, port)
    {
        Username = username;
        Password = password;
    }

    protected EmailClient(string host, int port, string username, string password, SecurityOptions securityOptions) : this(host, port, username, password)
    {
        SecurityOptions = securityOptions;
    }

    /// <summary>
    /// Determines the effective port to use based on configuration
    /// </summary>
    public int GetEffectivePort()
    {
        // A positive Port always wins; zero or a negative value falls back to the protocol
        // default, which is the SSL port only for SSLImplicit, so Auto picks DefaultPort here.
        if (Port > 0)
            return Port;

        return SecurityOptions == SecurityOptions.SSLImplicit ? DefaultSslPort : DefaultPort;
    }

    /// <summary>
    /// Connects to the server
    /// </summary>
    public virtual void Connect()
    {
        // A second call while connected does nothing, so changing Host or Port has no effect until
        // Disconnect.
        if (IsConnected)
            return;

        if (string.IsNullOrWhiteSpace(Host))
            throw new InvalidOperationException("Host not specified");

        var port = GetEffectivePort();
        _tcpClient = new TcpClient();
        // These timeouts govern blocking socket reads and writes only, not the connect call
        // itself.
        _tcpClient.SendTimeout = Timeout;
        _tcpClient.ReceiveTimeout = Timeout;

        _tcpClient.Connect(Host, port);
        _stream = _tcpClient.GetStream();

        // Handle SSL/TLS
        if (SecurityOptions == SecurityOptions.SSLImplicit || (SecurityOptions == SecurityOptions.Auto && port == DefaultSslPort))
        {
            UpgradeToTls();
        }
        else
        {
            // The reader and writer leave the stream open so that a later STARTTLS can wrap the
            // same stream; CRLF line endings are what the mail protocols expect, and AutoFlush
            // sends each command at once.
            _reader = new StreamReader(_stream, System.Text.Encoding.UTF8, true, -1, true);
            _writer = new StreamWriter(_stream, new System.Text.UTF8Encoding(false), -1, true) { NewLine = "\r\n", AutoFlush = true };
        }
    }

    /// <summary>
    /// Asynchronously connects to the server
    /// </summary>
    public virtual async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (IsConnected)
            return;

        if (string.IsNullOrWhiteSpace(Host))
            throw new InvalidOperationException("Host not specified");

        var port = GetEffectivePort();
        _tcpClient = new TcpClient();
        _tcpClient.SendTimeout = Timeout;
        _tcpClient.ReceiveTimeout = Timeout;

        // The cancellation token covers only the TCP connect; the TLS handshake that may follow is
        // not cancellable.
        await _tcpClient.ConnectAsync(Host, port, cancellationToken).ConfigureAwait(false);
        _stream = _tcpClient.GetStream();

        // Handle SSL/TLS
        if (SecurityOptions == SecurityOptions.SSLImplicit || (SecurityOptions == SecurityOptions.Auto && port == DefaultSslPort))
        {
            await UpgradeToTlsAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            _reader = new StreamReader(_stream, System.Text.Encoding.UTF8, true, -1, true);
            _writer = new StreamWriter(_stream, new System.Text.UTF8Encoding(false), -1, true) { NewLine = "\r\n", AutoFlush = true };
        }
    }

    /// <summary>
    /// Upgrades the connection to TLS
    /// </summary>
    public virtual void UpgradeToTls()
    {
        if (_stream == null)
            throw new InvalidOperationException("Not connected");

        // The inner stream stays owned by the SslStream (leaveInnerStreamOpen is false), so
        // disposing the SslStream also closes the socket stream.
        var sslStream = new SslStream(_stream, false, ServerCertificateValidationCallback ?? DefaultCertificateValidation);
        sslStream.AuthenticateAsClient(Host);
        // The old reader and writer are replaced without being disposed, so any text already
        // buffered by the plain reader before the upgrade is lost; the upgrade should happen only
        // after the server's STARTTLS reply has been fully read.
        _stream = sslStream;
        _reader = new StreamReader(_stream, System.Text.Encoding.UTF8, true, -1, true);
        _writer = new StreamWriter(_stream, new System.Text.UTF8Encoding(false), -1, true) { NewLine = "\r\n", AutoFlush = true };
    }

    /// <summary>
    /// Asynchronously upgrades the connection to TLS
    /// </summary>
    public virtual async Task UpgradeToTlsAsync(CancellationToken cancellationToken = default)
    {
        if (_stream == null)
            throw new InvalidOperationException("Not connected");

        var sslStream = new SslStream(_stream, false, ServerCertificateValidationCallback ?? DefaultCertificateValidation);
        // The token is not passed to the handshake, so cancellation cannot interrupt it.
        await sslStream.AuthenticateAsClientAsync(Host).ConfigureAwait(false);
        _stream = sslStream;
        _reader = new StreamReader(_stream, System.Text.Encoding.UTF8, true, -1, true);
        _writer = new StreamWriter(_stream, new System.Text.UTF8Encoding(false), -1, true) { NewLine = "\r\n", AutoFlush = true };
    }

    /// <summary>
    /// Default certificate validation - accepts only certificates without policy errors
    /// </summary>
    private static bool DefaultCertificateValidation(object sender, System.Security.Cryptography.X509Certificates.X509Certificate? certificate, System.Security.Cryptography.X509Certificates.X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        // Any chain, name or missing-certificate error rejects the server unless a custom callback
        // is set.
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Sends a command line
    /// </summary>
    public virtual void SendLine(string line)
    {
        if (_writer == null)
            throw new InvalidOperationException("Not connected");

        _writer.WriteLine(line);
    }

    /// <summary>
    /// Asynchronously sends a command line
    /// </summary>
    public virtual async Task SendLineAsync(string line)
    {
        if (_writer == null)
            throw new InvalidOperationException("Not connected");

        await _writer.WriteLineAsync(line).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads a response line
    /// </summary>
    public virtual string ReadLine()
    {
        if (_reader == null)
            throw new InvalidOperationException("Not connected");

        var line = _reader.ReadLine();
        // A null line means the server closed the stream, which is turned into an exception so
        // callers never see null.
        if (line == null)
            throw new IOException("Connection closed by server");

        return line;
    }

    /// <summary>
    /// Asynchronously reads a response line
    /// </summary>
    public virtual async Task<string> ReadLineAsync()
    {
        if (_reader == null)
            throw new InvalidOperationException("Not connected");

        var line = await _reader.ReadLineAsync().ConfigureAwait(false);
        if (line == null)
            throw new IOException("Connection closed by server");

        return line;
    }

    /// <summary>
    /// Disconnects from the server
    /// </summary>
    public virtual void Disconnect()
    {
        // Each dispose is guarded on its own so that one failure does not stop the rest of the
        // teardown; the writer goes first so that it can flush before the stream closes.
        try { _writer?.Dispose(); } catch { }
        try { _reader?.Dispose(); } catch { }
        try { _stream?.Dispose(); } catch { }
        try { _tcpClient?.Close(); } catch { }

        // Clearing the fields makes IsConnected false and lets Connect build a fresh connection.
        _writer = null;
        _reader = null;
        _stream = null;
        _tcpClient = null;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            // The flag is set before Disconnect so that a repeated Dispose is a no-op even if the
            // teardown throws.
            _disposed = true;

            if (disposing)
            {
                Disconnect();
            }
        }
    }
}
