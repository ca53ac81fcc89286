#nullable enable
namespace Ixsazo.Mail.Clients.Smtp;

using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

public partial class SmtpClient
{
    /// <summary>
    /// Creates a new SmtpClient instance
    /// </summary>
    public SmtpClient() { }

    /// <summary>
    /// Creates a new SmtpClient instance with the specified host
    /// </summary>
    /// <param name="host">The host name or IP address</param>
    public SmtpClient(string host) : base(host) { }

    /// <summary>
    /// Creates a new SmtpClient instance with the specified host and port
    /// </summary>
    /// <param name="host">The host name or IP address</param>
    /// <param name="securityOptions">The security options to use</param>
    public SmtpClient(string host, SecurityOptions securityOptions) : base(host, 25) => this.SecurityOptions = securityOptions;

    /// <summary>
    /// Creates a new SmtpClient instance with the specified host and port
    /// </summary>
    /// <param name="host">The host name or IP address</param>
    /// <param name="port">The port to connect to</param>
    public SmtpClient(string host, int port) : base(host, port) { }

    /// <summary>
    /// Creates a new SmtpClient instance with the specified host and port
    /// </summary>
    /// <param name="host">The host name or IP address</param>
    /// <param name="port">The port to connect to</param>
    /// <param name="securityOptions">The security options to use</param>
    public SmtpClient(string host, int port, SecurityOptions securityOptions) : base(host, port) => this.SecurityOptions = securityOptions;

    /// <summary>
    /// Creates a new SmtpClient instance with the specified credentials
    /// </summary>
    /// <param name="host">The host name or IP address</param>
    /// <param name="username">The username for authentication</param>
    /// <param name="password">The password for authentication</param>
    public SmtpClient(string host, string username, string password) : base(host, 25, username, password) { }

    /// <summary>
    /// Creates a new SmtpClient instance with the specified credentials and security options
    /// </summary>
    /// <param name="host">The host name or IP address</param>
    /// <param name="username">The username for authentication</param>
    /// <param name="password">The password for authentication</param>
    /// <param name="securityOptions">The security options to use</param>
    public SmtpClient(string host, string username, string password, SecurityOptions securityOptions) : base(host, 25, username, password, securityOptions) { }

    /// <summary>
    /// Creates a new SmtpClient instance with the specified host, port, and credentials
    /// </summary>
    /// <param name="host">The host name or IP address</param>
    /// <param name="port">The port to connect to</param>
    /// <param name="username">The username for authentication</param>
    /// <param name="password">The password for authentication</param>
    public SmtpClient(string host, int port, string username, string password) : base(host, port, username, password) { }

    /// <summary>
    /// Creates a new SmtpClient instance with the specified host, port, and credentials
    /// </summary>
    /// <param name="host">The host name or IP address</param>
    /// <param name="port">The port to connect to</param>
    /// <param name="username">The username for authentication</param>
    /// <param name="password">The password for authentication</param>
    /// <param name="securityOptions">The security options to use</param>
    public SmtpClient(string host, int port, string username, string password, SecurityOptions securityOptions) : base(host, port, username, password, securityOptions) { }

    /// <summary>
    /// Creates a new SmtpClient instance with OAuth2 authentication
    /// </summary>
    /// <param name="host">The host name or IP address</param>
    /// <param name="username">The username (email) for authentication</param>
    /// <param name="tokenProvider">The token provider for OAuth2 authentication</param>
    public SmtpClient(string host, string username, Ixsazo.Mail.Clients.Graph.ITokenProvider tokenProvider) : base(host, 25)
    {
        this.Username = username;
        this.TokenProvider = tokenProvider;
        this.UseOAuth = true;
    }

    /// <summary>
    /// Creates a new SmtpClient instance with OAuth2 authentication and custom port
    /// </summary>
    /// <param name="host">The host name or IP address</param>
    /// <param name="port">The port to connect to</param>
    /// <param name="username">The username (email) for authentication</param>
    /// <param name="tokenProvider">The token provider for OAuth2 authentication</param>
    /// <param name="securityOptions">The security options to use</param>
    public SmtpClient(string host, int port, string username, Ixsazo.Mail.Clients.Graph.ITokenProvider tokenProvider, SecurityOptions securityOptions = SecurityOptions.Auto) : base(host, port)
    {
        this.Username = username;
        this.TokenProvider = tokenProvider;
        this.SecurityOptions = securityOptions;
        this.UseOAuth = true;
    }

    /// <summary>
    /// Connects to the SMTP server
    /// </summary>
    public override void Connect()
    {
        // A session is opened only for network delivery. Pickup modes never open a socket, and a
        // second call while connected returns at once, so Connect is safe to call repeatedly. The
        // base connection must exist before the SMTP dialogue below can run over it.
        if (this.DeliveryMethod != SmtpDeliveryMethod.Network || this.IsConnected)
        { return; }

        base.Connect();
        this.EstablishSmtpSession();
    }

    /// <summary>
    /// Connects to the SMTP server asynchronously
    /// </summary>
    public override async Task ConnectAsync(CancellationToken token = default)
    {
        // Same gate as Connect: nothing happens unless delivery is over the network and no session
        // is open yet.
        if (this.DeliveryMethod != SmtpDeliveryMethod.Network || this.IsConnected)
        { return; }

        await base.ConnectAsync(token).ConfigureAwait(false);
        await this.EstablishSmtpSessionAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Establishes the SMTP session after the base connection is made
    /// </summary>
    private void EstablishSmtpSession()
    {
        // Read server greeting
        string response = this.ReadLine();
        // The first line from the server must be the 220 greeting. Any other code, such as 554,
        // ends the session before EHLO is sent.
        if (!response.StartsWith("220", StringComparison.Ordinal))
        {
            throw new SmtpException(GetStatusCodeFromResponse(response), "Server did not respond with 220: " + response);
        }

        // Send EHLO
        this.SendLine("EHLO " + this.ClientHostName);

        // Read EHLO response
        List<string> ehloResponse = ReadMultiLineResponse("250", out string finalResponse);

        // Fall back to HELO when the server did not accept EHLO
        if (!finalResponse.StartsWith("250", StringComparison.Ordinal))
        {
            // After a HELO fallback there is no capability list. SupportedAuthentication therefore
            // becomes None, and STARTTLS is only tried if SSLExplicit is set or the port is 587.
            ehloResponse.Clear();
            this.SendLine("HELO " + this.ClientHostName);
            string heloResponse = this.ReadLine();
            if (!heloResponse.StartsWith("250", StringComparison.Ordinal))
            {
                throw new SmtpException(GetStatusCodeFromResponse(heloResponse), "Server did not respond with 250 to HELO: " + heloResponse);
            }
        }

        // Store supported authentication methods from capabilities
        this.ParseCapabilitiesIntoAuthMethods(ehloResponse);

        // Check if STARTTLS is supported and needed
        int effectivePort = this.GetEffectivePort();
        // This is a substring test over the EHLO lines, so a line like "250-STARTTLS" or "250
        // STARTTLS" marks support.
        bool startTlsSupported = ehloResponse.Any(line => line.Contains("STARTTLS", StringComparison.OrdinalIgnoreCase));

        // SSLExplicit always upgrades. Auto upgrades when the server advertised STARTTLS or the
        // port is 587, even if nothing was advertised. Authentication runs only after this block,
        // so credentials go over TLS whenever an upgrade took place.
        if (this.SecurityOptions == SecurityOptions.SSLExplicit ||
            (this.SecurityOptions == SecurityOptions.Auto && (startTlsSupported || effectivePort == 587)))
        {
            // Send STARTTLS
            this.SendLine("STARTTLS");
            string startTlsResponse = this.ReadLine();
            // Only a 220 reply permits the TLS handshake. On any other reply the exception is
            // thrown before the stream is switched.
            if (!startTlsResponse.StartsWith("220", StringComparison.Ordinal))
            {
                throw new SmtpException(GetStatusCodeFromResponse(startTlsResponse), "Server did not respond with 220 to STARTTLS: " + startTlsResponse);
            }

            // Upgrade to SSL/TLS
            this.UpgradeToTls();

            // Send EHLO again over secure connection
            this.SendLine("EHLO " + this.ClientHostName);
            // Capabilities sent before TLS must be discarded under the STARTTLS rules. The list
            // and SupportedAuthentication are rebuilt from this second EHLO, and servers often
            // advertise AUTH only after the upgrade.
            ehloResponse = this.ReadMultiLineResponse("250", out _);

            // Store supported authentication methods from capabilities over TLS
            this.ParseCapabilitiesIntoAuthMethods(ehloResponse);
        }

        // Authenticate if needed
        this.Authenticate();
    }

    /// <summary>
    /// Establishes the SMTP session after the base connection is made asynchronously
    /// </summary>
    private async Task EstablishSmtpSessionAsync(CancellationToken token)
    {
        // Cancellation is observed only at these explicit checks. The reads and writes in this
        // method take no token, so an in-flight read is not interrupted.
        token.ThrowIfCancellationRequested();

        // Read server greeting
        string response = await this.ReadLineAsync().ConfigureAwait(false);
        if (!response.StartsWith("220", StringComparison.Ordinal))
        {
            throw new SmtpException(GetStatusCodeFromResponse(response), "Server did not respond with 220: " + response);
        }

        // Send EHLO
        await this.SendLineAsync("EHLO " + this.ClientHostName).ConfigureAwait(false);

        // Read EHLO response
        (List<string> ehloResponse, string finalResponse) = await this.ReadMultiLineResponseAsync("250", token).ConfigureAwait(false);

        // Fall back to HELO when the server did not accept EHLO
        if (!finalResponse.StartsWith("250", StringComparison.Ordinal))
        {
            // Clearing the EHLO lines keeps a rejected EHLO reply from being parsed as
            // capabilities.
            ehloResponse.Clear();
            await this.SendLineAsync("HELO " + this.ClientHostName).ConfigureAwait(false);
            string heloResponse = await this.ReadLineAsync().ConfigureAwait(false);
            if (!heloResponse.StartsWith("250", StringComparison.Ordinal))
            {
                throw new SmtpException(GetStatusCodeFromResponse(heloResponse), "Server did not respond with 250 to HELO: " + heloResponse);
            }
        }

        // Store supported authentication methods from capabilities
        this.ParseCapabilitiesIntoAuthMethods(ehloResponse);

        // Check if STARTTLS is supported and needed
        int effectivePort = this.GetEffectivePort();
        bool startTlsSupported = ehloResponse.Any(line => line.Contains("STARTTLS", StringComparison.OrdinalIgnoreCase));

        // Same upgrade rule as the synchronous path: SSLExplicit always, Auto when STARTTLS is
        // advertised or the port is 587.
        if (this.SecurityOptions == SecurityOptions.SSLExplicit ||
            (this.SecurityOptions == SecurityOptions.Auto && (startTlsSupported || effectivePort == 587)))
        {
            // Send STARTTLS
            await this.SendLineAsync("STARTTLS").ConfigureAwait(false);
            string startTlsResponse = await this.ReadLineAsync().ConfigureAwait(false);
            if (!startTlsResponse.StartsWith("220", StringComparison.Ordinal))
            {
                throw new SmtpException(GetStatusCodeFromResponse(startTlsResponse), "Server did not respond with 220 to STARTTLS: " + startTlsResponse);
            }

            // Upgrade to SSL/TLS
            await this.UpgradeToTlsAsync().ConfigureAwait(false);

            // Send EHLO again over secure connection
            await this.SendLineAsync("EHLO " + this.ClientHostName).ConfigureAwait(false);
            (ehloResponse, _) = await this.ReadMultiLineResponseAsync("250", token).ConfigureAwait(false);

            // Store supported authentication methods from capabilities over TLS
            this.ParseCapabilitiesIntoAuthMethods(ehloResponse);
        }

        // Authenticate if needed
        await this.AuthenticateAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses capability lines to determine supported authentication methods
    /// </summary>
    private void ParseCapabilitiesIntoAuthMethods(List<string> capabilities)
    {
        // The flags are rebuilt from scratch on every call, so the TLS-time EHLO replaces what was
        // learned in plain text. An empty list yields None.
        SmtpKnownAuthenticationType authMethods = SmtpKnownAuthenticationType.None;

        foreach (string capability in capabilities)
        {
            // Matching is by substring, so both "250-AUTH LOGIN PLAIN" and the older
            // "250-AUTH=LOGIN" form set flags. A method name is only counted on a line that also
            // contains AUTH.
            if (capability.Contains("AUTH", StringComparison.OrdinalIgnoreCase))
            {
                if (capability.Contains("LOGIN", StringComparison.OrdinalIgnoreCase))
                {
                    authMethods |= SmtpKnownAuthenticationType.Login;
                }
                if (capability.Contains("PLAIN", StringComparison.OrdinalIgnoreCase))
                {
                    authMethods |= SmtpKnownAuthenticationType.Plain;
                }
                // "XOAUTH2" also contains "OAUTH2", so either spelling sets the same flag.
                if (capability.Contains("XOAUTH2", StringComparison.OrdinalIgnoreCase) || capability.Contains("OAUTH2", StringComparison.OrdinalIgnoreCase))
                {
                    authMethods |= SmtpKnownAuthenticationType.OAUTH2;
                }
                if (capability.Contains("CRAM-MD5", StringComparison.OrdinalIgnoreCase))
                {
                    authMethods |= SmtpKnownAuthenticationType.CramMD5;
                }
                if (capability.Contains("NTLM", StringComparison.OrdinalIgnoreCase))
                {
                    authMethods |= SmtpKnownAuthenticationType.NTLM;
                }
            }
        }

        this.SupportedAuthentication = authMethods;
    }

    /// <summary>
    /// Handles authentication with the SMTP server using OAuth or basic credentials
    /// </summary>
    private void Authenticate()
    {
        // XOAUTH2 takes precedence whenever UseOAuth is set, a token provider exists and a
        // username is present. Otherwise password authentication is used, and with no username or
        // password no AUTH command is sent at all.
        if (this.UseOAuth && this.TokenProvider != null && !string.IsNullOrEmpty(this.Username))
        {
            // Use XOAUTH2 authentication for modern OAuth-enabled SMTP servers
            string? accessToken = this.TokenProvider.GetAccessTokenAsync(false).GetAwaiter().GetResult();
            string xoAuth2String = $"user={this.Username}\u0001auth=Bearer {accessToken}\x01\x01";
            string encodedAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes(xoAuth2String));

            this.SendLine($"AUTH XOAUTH2 {encodedAuth}");
            string response = this.ReadLine();

            // Handle XOAUTH2 error responses that require additional client commands
            if (response.StartsWith("334", StringComparison.Ordinal))
            {
                this.SendLine(string.Empty);
                response = this.ReadLine();
            }

            if (!response.StartsWith("235", StringComparison.Ordinal))
            {
                throw new SmtpException(GetStatusCodeFromResponse(response), $"XOAUTH2 authentication failed: " + response);
            }
        }
        else if (!string.IsNullOrEmpty(this.Username) && !string.IsNullOrEmpty(this.Password))
        {
            // PLAIN is used if it is allowed and either advertised or nothing was advertised at
            // all, as after a HELO fallback. If PLAIN is not answered with 235, the code falls
            // through to AUTH LOGIN rather than failing.
            if (this.AllowedAuthentication.HasFlag(SmtpKnownAuthenticationType.Plain) && (this.SupportedAuthentication.HasFlag(SmtpKnownAuthenticationType.Plain) || this.SupportedAuthentication == SmtpKnownAuthenticationType.None))
            {
                // Use PLAIN authentication
                string credentials = '\0' + this.Username + '\0' + this.Password;
                string encodedAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));

                this.SendLine($"AUTH PLAIN {encodedAuth}");
                string response = this.ReadLine();

                if (response.StartsWith("235", StringComparison.Ordinal))
                {
                    return;
                }
            }
            // Use basic LOGIN authentication
            this.SendLine("AUTH LOGIN");
            string loginResponse = this.ReadLine();
            if (!loginResponse.StartsWith("334", StringComparison.Ordinal))
            {
                throw new SmtpException(GetStatusCodeFromResponse(loginResponse), "Server did not respond with 334 to AUTH LOGIN: " + loginResponse);
            }

            // Send username
            this.SendLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(this.Username)));
            string usernameResponse = this.ReadLine();
            if (!usernameResponse.StartsWith("334", StringComparison.Ordinal))
            {
                throw new SmtpException(GetStatusCodeFromResponse(usernameResponse), "Server did not respond with 334 to username: " + usernameResponse);
            }

            // Send password
            this.SendLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(this.Password)));
            string passwordResponse = this.ReadLine();
            if (!passwordResponse.StartsWith("235", StringComparison.Ordinal))
            {
                throw new SmtpException(GetStatusCodeFromResponse(passwordResponse), "Server did not respond with 235 to password: " + passwordResponse);
            }
        }
    }

    /// <summary>
    /// Handles authentication with the SMTP server using OAuth or basic credentials asynchronously
    /// </summary>
    private async Task AuthenticateAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        // The async path follows the same order and fallbacks as Authenticate, with the token also
        // passed to the token provider.
        if (this.UseOAuth && this.TokenProvider != null && !string.IsNullOrEmpty(this.Username))
        {
            // Use XOAUTH2 authentication for modern OAuth-enabled SMTP servers
            string? accessToken = await this.TokenProvider.GetAccessTokenAsync(false, token).ConfigureAwait(false);
            string xoAuth2String = $"user={this.Username}\u0001auth=Bearer {accessToken}\x01\x01";
            string encodedAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes(xoAuth2String));

            await this.SendLineAsync($"AUTH XOAUTH2 {encodedAuth}").ConfigureAwait(false);
            string response = await this.ReadLineAsync().ConfigureAwait(false);

            // Handle XOAUTH2 error responses that require additional client commands
            if (response.StartsWith("334", StringComparison.Ordinal))
            {
                await this.SendLineAsync(string.Empty).ConfigureAwait(false);
                response = await this.ReadLineAsync().ConfigureAwait(false);
            }

            if (!response.StartsWith("235", StringComparison.Ordinal))
            {
                throw new SmtpException(GetStatusCodeFromResponse(response), $"XOAUTH2 authentication failed: " + response);
            }
        }
        else if (!string.IsNullOrEmpty(this.Username) && !string.IsNullOrEmpty(this.Password))
        {
            // PLAIN is tried first when allowed and advertised, or when nothing was advertised. A
            // non-235 reply falls through to LOGIN.
            if (this.AllowedAuthentication.HasFlag(SmtpKnownAuthenticationType.Plain) && (this.SupportedAuthentication.HasFlag(SmtpKnownAuthenticationType.Plain) || this.SupportedAuthentication == SmtpKnownAuthenticationType.None))
            {
                // Use PLAIN authentication
                string credentials = '\0' + this.Username + '\0' + this.Password;
                string encodedAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));

                await this.SendLineAsync($"AUTH PLAIN {encodedAuth}").ConfigureAwait(false);
                string response = await this.ReadLineAsync().ConfigureAwait(false);
                if (response.StartsWith("235", StringComparison.Ordinal))
                {
                    return;
                }
            }
            // Use basic LOGIN authentication
            await this.SendLineAsync("AUTH LOGIN").ConfigureAwait(false);
            string loginResponse = await this.ReadLineAsync().ConfigureAwait(false);
            if (!loginResponse.StartsWith("334", StringComparison.Ordinal))
            {
                throw new SmtpException(GetStatusCodeFromResponse(loginResponse), "Server did not respond with 334 to AUTH LOGIN: " + loginResponse);
            }

            // Send username
            await this.SendLineAsync(Convert.ToBase64String(Encoding.UTF8.GetBytes(this.Username))).ConfigureAwait(false);
            string usernameResponse = await this.ReadLineAsync().ConfigureAwait(false);
            if (!usernameResponse.StartsWith("334", StringComparison.Ordinal))
            {
                throw new SmtpException(GetStatusCodeFromResponse(usernameResponse), "Server did not respond with 334 to username: " + usernameResponse);
            }

            // Send password
            await this.SendLineAsync(Convert.ToBase64String(Encoding.UTF8.GetBytes(this.Password))).ConfigureAwait(false);
            string passwordResponse = await this.ReadLineAsync().ConfigureAwait(false);
            if (!passwordResponse.StartsWith("235", StringComparison.Ordinal))
            {
                throw new SmtpException(GetStatusCodeFromResponse(passwordResponse), "Server did not respond with 235 to password: " + passwordResponse);
            }
        }
    }

    /// <summary>
    /// Verifies the client can authenticate with the server
    /// </summary>
    /// <returns>True if the client can authenticate, otherwise false</returns>
    public bool ValidateCredentials()
    {
        // Success here means Connect completed the greeting, any TLS upgrade and authentication.
        // Because Connect returns early, this also returns true without contacting the server when
        // already connected or when delivery is not over the network.
        try
        {
            this.Connect();
            return true;
        }
        catch
        {
            // Every exception, including socket and TLS errors, is reported as false, so the cause
            // is not available to the caller.
            return false;
        }
    }

    /// <summary>
    /// Verifies the client can authenticate with the server asynchronously
    /// </summary>
    /// <param name="token">An optional cancellation stop token</param>
    /// <returns>True if the client can authenticate, otherwise false</returns>
    public async Task<bool> ValidateCredentialsAsync(CancellationToken token = default)
    {
        // Cancellation is also swallowed here and reported as false.
        try
        {
            await this.ConnectAsync(token).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sends NOOP command to keep the connection alive
    /// </summary>
    public void Noop()
    {
        // NOOP opens a session first if none is open, so the call can trigger a full connect and
        // authentication.
        this.EnsureConnected();
        this.SendLine("NOOP");
        string response = this.ReadLine();
        if (!response.StartsWith("250", StringComparison.Ordinal))
        {
            throw new SmtpException(GetStatusCodeFromResponse(response), "Server did not respond with 250 to NOOP: " + response);
        }
    }

    /// <summary>
    /// Sends NOOP command to keep the connection alive asynchronously
    /// </summary>
    /// <param name="token">An optional cancellation stop token</param>
    public async Task NoopAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();

        await this.EnsureConnectedAsync(token).ConfigureAwait(false);
        await this.SendLineAsync("NOOP").ConfigureAwait(false);
        string response = await this.ReadLineAsync().ConfigureAwait(false);
        if (!response.StartsWith("250", StringComparison.Ordinal))
        {
            throw new SmtpException(GetStatusCodeFromResponse(response), "Server did not respond with 250 to NOOP: " + response);
        }
    }
}
