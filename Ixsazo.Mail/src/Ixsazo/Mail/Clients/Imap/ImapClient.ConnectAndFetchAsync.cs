using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixsazo.Mail.Clients;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Clients.Imap
{
    /// <summary>
    /// IMAP client. Handles authentication, mailbox operations, and fetching messages.
    /// </summary>
    public partial class ImapClient : EmailClient, IImapClient, IDisposable
    {
        /// <summary>
        /// Connects to the IMAP server and performs authentication. Validates the server greeting,
        /// negotiates STARTTLS if configured for explicit SSL or automatic security, and logs in
        /// using OAuth2 XOAUTH2 when a token provider is set, otherwise LOGIN.
        /// </summary>
        /// <param name="cancellationToken">Observes cancellation for connection I/O and login handshake.</param>
        /// <returns>A task that completes when connected and authenticated.</returns>
        /// <exception cref="ImapException">Server rejects login, TLS negotiation fails, or unexpected response.</exception>
        public async Task ConnectAndAuthenticateAsync(CancellationToken cancellationToken = default)
        {
            if (IsConnected && authenticated) return;

            // a connection whose login failed is dropped, so that the login starts again
            if (IsConnected) Disconnect();
            authenticated = false;

            // greeting
            await ConnectAsync(cancellationToken).ConfigureAwait(false);
            var response = await ReadLineAsync().ConfigureAwait(false);
            if (!response.StartsWith("* " + ImapCommands.OK, StringComparison.OrdinalIgnoreCase))
            {
                throw new ImapException($"IMAP connection failed: {response}", ImapStatusCode.Bad, "CONNECT");
            }

            // STARTTLS if needed
            if (SecurityOptions == Clients.SecurityOptions.SSLExplicit ||
                SecurityOptions == Clients.SecurityOptions.Auto)
            {
                bool tlsStarted = false;
                try
                {
                    string tag = NextTag();
                    await SendLineAsync($"{tag} STARTTLS").ConfigureAwait(false);
                    var (_, tagResponse) = await ReadTaggedResponseAsync(tag).ConfigureAwait(false);
                    if (tagResponse.StartsWith(ImapCommands.OK, StringComparison.OrdinalIgnoreCase))
                    {
                        tlsStarted = true;
                        await UpgradeToTlsAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else if (SecurityOptions == Clients.SecurityOptions.SSLExplicit)
                    {
                        CheckTaggedStatus(tagResponse, "STARTTLS", tag);
                    }
                }
                catch
                {
                    // fall through — server may not support STARTTLS
                    if (SecurityOptions == Clients.SecurityOptions.SSLExplicit || tlsStarted) throw;
                }
            }

            // authenticate
            if (TokenProvider != null && !string.IsNullOrEmpty(Username))
            {
                // OAuth2 XOAUTH2
                string accessToken = await TokenProvider.GetAccessTokenAsync(false, cancellationToken).ConfigureAwait(false);
                string saslPayload = Convert.ToBase64String(
                    System.Text.Encoding.ASCII.GetBytes($"user={Username}\u0001auth=Bearer {accessToken}\u0001\u0001"));
                string oauthTag = NextTag();
                await SendLineAsync($"{oauthTag} AUTHENTICATE XOAUTH2 {saslPayload}").ConfigureAwait(false);

                var (_, oauthResponse) = await ReadTaggedResponseAsync(oauthTag).ConfigureAwait(false);
                CheckTaggedStatus(oauthResponse, ImapCommands.OK, oauthTag);
            }
            else if (!string.IsNullOrEmpty(Username))
            {
                // PLAIN/LOGIN fallback
                string tag = NextTag();
                await SendLineAsync($"{tag} LOGIN {QuoteString(Username)} {QuoteString(Password)}").ConfigureAwait(false);

                var (_, resp) = await ReadTaggedResponseAsync(tag).ConfigureAwait(false);
                CheckTaggedStatus(resp, ImapCommands.OK, tag);
            }

            authenticated = true;
        }

        /// <summary>
        /// Sends a CAPABILITY probe and reports whether the server answered with OK and listed
        /// XOAUTH2. Servers list their AUTH= mechanisms before login, so the probe is meant for a
        /// client without credentials.
        /// </summary>
        /// <param name="capability">Capability name the caller asks about; the probe looks for XOAUTH2.</param>
        /// <param name="cancellationToken">Observes cancellation.</param>
        /// <returns><c>true</c> if the probe succeeded and matched, <c>false</c> otherwise.</returns>
        public async Task<bool> SupportsXOAuth2Async(string capability, CancellationToken cancellationToken = default)
        {
            try
            {
                await ConnectAndAuthenticateAsync(cancellationToken).ConfigureAwait(false);
                string probeTag = NextTag();
                await SendLineAsync($"{probeTag} CAPABILITY").ConfigureAwait(false);
                var (lines, tagged) = await ReadTaggedResponseAsync(probeTag).ConfigureAwait(false);
                return tagged.StartsWith(ImapCommands.OK, StringComparison.OrdinalIgnoreCase)
                    && lines.Any(l => l.Contains(ImapCommands.XOAUTH2, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false; // can't determine — let the caller decide
            }
        }

        /// <summary>
        /// Fetches and parses a message by its unique identifier (UID): retrieves the raw
        /// RFC 2822 message and deserializes it into a domain record.
        /// </summary>
        /// <param name="uid">IMAP message identifier.</param>
        /// <param name="cancellationToken">Observes cancellation for the network fetch.</param>
        /// <returns>The parsed message with headers, body content, and attachments.</returns>
        public async Task<OutlookMessage> GetMessageAsync(int uid, CancellationToken cancellationToken = default)
        {
            string raw = await FetchRawEmlAsync(uid, cancellationToken).ConfigureAwait(false);
            return OutlookMessage.FromEml(raw);
        }

        /// <summary>
        /// Fetches and parses a message by its string identifier.
        /// </summary>
        /// <param name="uid">The message identifier string.</param>
        /// <param name="cancellationToken">Observes cancellation for the fetch.</param>
        /// <returns>The parsed message.</returns>
        public async Task<OutlookMessage> GetMessageAsync(string uid, CancellationToken cancellationToken = default)
        {
            string raw = await FetchRawEmlAsync(uid, cancellationToken).ConfigureAwait(false);
            return OutlookMessage.FromEml(raw);
        }

        /// <summary>
        /// Downloads the raw RFC 2822 message. Connects when needed, selects the inbox when
        /// no folder is selected, sends the fetch command and reads the literal response.
        /// </summary>
        /// <param name="uid">The message number to fetch.</param>
        /// <param name="cancellationToken">Observes cancellation for the fetch.</param>
        /// <returns>The raw RFC 2822 message as a string.</returns>
        public async Task<string> FetchRawEmlAsync(int uid, CancellationToken cancellationToken = default)
        {
            await ConnectAndAuthenticateAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrEmpty(CurrentFolder))
            {
                await SelectFolderAsync("INBOX", false, cancellationToken).ConfigureAwait(false);
            }

            string tag = NextTag();
            await SendLineAsync($"{tag} UID FETCH {uid} (BODY[])").ConfigureAwait(false);
            return await ReadLiteralResponseAsync(tag).ConfigureAwait(false);
        }

        private static string QuoteString(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
