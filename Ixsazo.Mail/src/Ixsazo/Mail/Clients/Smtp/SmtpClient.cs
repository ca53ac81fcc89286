#nullable enable
namespace Ixsazo.Mail.Clients.Smtp;

using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Ixsazo.Mail.Crypto.Dkim;
using Ixsazo.Mail.Mime;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.DataFile;

/// <summary>
/// An Smtp client for connecting to smtp servers over a plain or SSL connection
/// </summary>
public partial class SmtpClient : EmailClient, ISmtpClient
{
    /// <summary>
    /// The local host name is resolved when the client is constructed and sent in EHLO or HELO
    /// unless ClientHostName is changed.
    /// </summary>
    private string clientHostName = System.Net.Dns.GetHostName();
    private DkimSigner? dkimSigner;
    private X509Certificate2? smimeSigningCertificate;
    private X509Certificate2Collection? smimeEncryptionCertificates;
    private SmtpDeliveryMethod deliveryMethod = SmtpDeliveryMethod.Network;
    private string? pickupDirectoryLocation;
    private string? smtpQueueLocation;
    /// <summary>
    /// CRAM-MD5 and NTLM are parsed from EHLO but excluded by default. The Authenticate paths check
    /// this value only when deciding whether to try PLAIN.
    /// </summary>
    private SmtpKnownAuthenticationType allowedAuthentication = SmtpKnownAuthenticationType.Login |
        SmtpKnownAuthenticationType.OAUTH2 |
        SmtpKnownAuthenticationType.Plain;
    /// <summary>
    /// This is rewritten from EHLO on every session, and again after STARTTLS. It stays None until
    /// a session is established.
    /// </summary>
    private SmtpKnownAuthenticationType supportedAuthentication = SmtpKnownAuthenticationType.None;
    /// <summary>
    /// Only the OAuth constructors turn this on. XOAUTH2 also needs a token provider and a
    /// username.
    /// </summary>
    private bool useOAuth = false;
    /// <summary>
    /// The events use explicit backing fields so the send loops can invoke them directly with a
    /// null check.
    /// </summary>
    private EventHandler<MailMessageEventArgs>? succeededSending;
    private EventHandler<FailedMailMessageEventArgs>? failedSending;

    /// <summary>
    /// The default unsecured port
    /// </summary>
    public override int DefaultPort => 25;

    /// <summary>
    /// The default secured port
    /// </summary>
    public override int DefaultSslPort => 465; // implicit TLS (SMTPS)

    /// <summary>
    /// The host name to send to the server as the client host when saying Hello
    /// </summary>
    public string ClientHostName { get => this.clientHostName; set => this.clientHostName = value; }

    /// <summary>
    /// Gets or sets the DKIM signer used to sign outgoing messages with DKIM.
    /// </summary>
    public DkimSigner? DkimSigner { get => this.dkimSigner; set => this.dkimSigner = value; }

    /// <summary>
    /// Gets or sets the certificate used to sign outgoing messages with S/MIME.
    /// </summary>
    public X509Certificate2? SmimeSigningCertificate { get => this.smimeSigningCertificate; set => this.smimeSigningCertificate = value; }

    /// <summary>
    /// Gets or sets the certificates used to encrypt outgoing messages with S/MIME.
    /// </summary>
    public X509Certificate2Collection? SmimeEncryptionCertificates { get => this.smimeEncryptionCertificates; set => this.smimeEncryptionCertificates = value; }

    /// <summary>
    /// Gets or sets the delivery method to use for sending emails.
    /// </summary>
    public SmtpDeliveryMethod DeliveryMethod { get => this.deliveryMethod; set => this.deliveryMethod = value; }

    /// <summary>
    /// Gets or sets the location to save emails for pickup.
    /// </summary>
    public string? PickupDirectoryLocation { get => this.pickupDirectoryLocation; set => this.pickupDirectoryLocation = value; }

    /// <summary>
    /// Gets or sets the location for SMTP queue.
    /// </summary>
    public string? SmtpQueueLocation { get => this.smtpQueueLocation; set => this.smtpQueueLocation = value; }

    /// <summary>
    /// Gets or sets the allowed authentication types.
    /// </summary>
    public SmtpKnownAuthenticationType AllowedAuthentication { get => this.allowedAuthentication; set => this.allowedAuthentication = value; }

    /// <summary>
    /// Gets the supported authentication types.
    /// </summary>
    public SmtpKnownAuthenticationType SupportedAuthentication { get => this.supportedAuthentication; private set => this.supportedAuthentication = value; }

    /// <summary>
    /// Gets or sets a value indicating whether to use OAuth2 for authentication.
    /// </summary>
    public bool UseOAuth { get => this.useOAuth; set => this.useOAuth = value; }

    /// <summary>
    /// Event raised when a message is successfully sent.
    /// </summary>
    public event EventHandler<MailMessageEventArgs>? SucceededSending { add => this.succeededSending += value; remove => this.succeededSending -= value; }

    /// <summary>
    /// Event raised when a message fails to send.
    /// </summary>
    public event EventHandler<FailedMailMessageEventArgs>? FailedSending { add => this.failedSending += value; remove => this.failedSending -= value; }
}
