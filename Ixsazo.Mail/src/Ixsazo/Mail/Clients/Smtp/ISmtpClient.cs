/*
 * Defines the SMTP client contract: connecting and checking credentials, sending plain, MIME or
 * Outlook messages singly or in batches, forwarding a message or raw stream to given recipients,
 * sending .eml files or a PST folder's contents, and queueing. Properties carry DKIM and S/MIME
 * settings, the delivery method with its pickup and queue locations, and authentication choices.
 * SucceededSending and FailedSending raise MailMessageEventArgs and FailedMailMessageEventArgs
 * respectively.
 */
using System.Security.Cryptography.X509Certificates;
using Ixsazo.Mail.Crypto.Dkim;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Smtp;

public interface ISmtpClient : IDisposable
{
    string ClientHostName { get; set; }

    DkimSigner DkimSigner { get; set; }

    X509Certificate2 SmimeSigningCertificate { get; set; }

    X509Certificate2Collection SmimeEncryptionCertificates { get; set; }

    /// <summary>
    /// DeliveryMethod picks Network, SpecifiedPickupDirectory or PickupDirectoryFromIis;
    /// PickupDirectoryLocation names the directory the SpecifiedPickupDirectory mode writes .eml
    /// files to.
    /// </summary>
    SmtpDeliveryMethod DeliveryMethod { get; set; }

    string PickupDirectoryLocation { get; set; }

    string SmtpQueueLocation { get; set; }

    /// <summary>
    /// Both authentication properties are flags values, so methods combine by bitwise OR, e.g.
    /// Login | Plain is 0x1 | 0x8 = 0x9; AllowedAuthentication is settable while
    /// SupportedAuthentication is read-only.
    /// </summary>
    SmtpKnownAuthenticationType AllowedAuthentication { get; set; }

    SmtpKnownAuthenticationType SupportedAuthentication { get; }

    bool IsConnected { get; }

    event EventHandler<MailMessageEventArgs> SucceededSending;

    event EventHandler<FailedMailMessageEventArgs> FailedSending;

    void Connect();

    Task ConnectAsync(CancellationToken token = default);

    void Disconnect();

    bool ValidateCredentials();

    Task<bool> ValidateCredentialsAsync(CancellationToken token = default);

    void Noop();

    Task NoopAsync(CancellationToken token = default);

    void Send(string from, string recipients, string subject, string body);

    Task SendAsync(
        string from,
        string recipients,
        string subject,
        string body,
        CancellationToken token = default);

    void Send(MailMessage message);

    Task SendAsync(MailMessage message, CancellationToken token = default);

    void Send(OutlookMessage message);

    Task SendAsync(OutlookMessage message, CancellationToken token = default);

    /// <summary>
    /// Single-message Send returns nothing, while the batch overloads return a SendMessagesResult.
    /// </summary>
    SendMessagesResult Send(params MailMessage[] messages);

    /// <summary>
    /// The token comes first because C# requires a params array to be the last parameter, so it
    /// cannot be optional as in the other Async methods.
    /// </summary>
    Task<SendMessagesResult> SendAsync(
        CancellationToken token, params MailMessage[] messages);

    SendMessagesResult Send(IEnumerable<MailMessage> messages);

    Task<SendMessagesResult> SendAsync(
        IEnumerable<MailMessage> messages,
        CancellationToken token = default);

    SendMessagesResult Send(IEnumerable<OutlookMessage> messages);

    Task<SendMessagesResult> SendAsync(
        IEnumerable<OutlookMessage> messages,
        CancellationToken token = default);

    void Forward(string sender, string recipient, MailMessage message);

    Task ForwardAsync(
        string sender,
        string recipient,
        MailMessage message,
        CancellationToken token = default);

    void Forward(string sender, IEnumerable<string> recipients, MailMessage message);

    Task ForwardAsync(
        string sender,
        IEnumerable<string> recipients,
        MailMessage message,
        CancellationToken token = default);

    void Forward(string sender, IEnumerable<string> recipients, Stream messageStream);

    Task ForwardAsync(
        string sender,
        IEnumerable<string> recipients,
        Stream messageStream,
        CancellationToken token = default);

    void SendFile(string emlFilePath);

    Task SendFileAsync(string emlFilePath, CancellationToken token = default);

    /// <summary>
    /// SendToQueue takes MailMessages only and has no Async form, unlike SendFile and
    /// SendFromPstFolder.
    /// </summary>
    void SendToQueue(IEnumerable<MailMessage> messages);

    /// <summary>
    /// progressCallback receives two ints and the MailMessage, and defaults to null.
    /// </summary>
    SendMessagesResult SendFromPstFolder(
        OutlookDataFile pst,
        string folderPath,
        Action<int, int, MailMessage> progressCallback = null);

    Task<SendMessagesResult> SendFromPstFolderAsync(
        OutlookDataFile pst,
        string folderPath,
        Action<int, int, MailMessage> progressCallback = null,
        CancellationToken token = default);
}
