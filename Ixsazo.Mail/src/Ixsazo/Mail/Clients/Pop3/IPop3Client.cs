/*
 * Defines the POP3 client contract: connection settings as settable properties, connect,
 * disconnect and keep-alive, mailbox totals and listings, per-message id, size, info, headers and
 * content, saving to a file or stream, deletion marks with reset and commit, and backup into an
 * Outlook data file. Messages are addressed by an int sequence number or a string unique id. Every
 * blocking call except Disconnect has a Task-returning twin with an optional trailing
 * CancellationToken.
 */
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Pop3;

public interface IPop3Client : IDisposable
{
    /// <summary>
    /// Host, Port, Username, Password, SecurityOptions and Timeout all have setters, so they can be
    /// assigned before Connect is called.
    /// </summary>
    string Host { get; set; }

    int Port { get; set; }

    string Username { get; set; }

    string Password { get; set; }

    SecurityOptions SecurityOptions { get; set; }

    int Timeout { get; set; }

    bool IsConnected { get; }

    #region Connection

    void Connect();

    Task ConnectAsync(CancellationToken token = default);

    void Disconnect();

    void Noop();

    Task NoopAsync(CancellationToken token = default);

    /// <summary>
    /// In POP3, DELE only marks a message, RSET clears the marks and marked messages are removed
    /// when the session ends with QUIT; DeleteMessage, DeleteMessages, UndeleteMessages, Reset and
    /// CommitDeletes are separate calls over that model.
    /// </summary>
    void Reset();

    Task ResetAsync(CancellationToken token = default);

    void CommitDeletes();

    Task CommitDeletesAsync(CancellationToken token = default);

    #endregion
    #region Mailbox

    int GetMessageCount();

    Task<int> GetMessageCountAsync(CancellationToken token = default);

    long GetMailboxSize();

    Task<long> GetMailboxSizeAsync(CancellationToken token = default);

    Pop3MailboxInfo GetMailboxInfo();

    Task<Pop3MailboxInfo> GetMailboxInfoAsync(CancellationToken token = default);

    Pop3MessageInfoCollection ListMessages();

    Task<Pop3MessageInfoCollection> ListMessagesAsync(CancellationToken token = default);

    Pop3MessageInfoCollection ListMessages(bool fetchHeaders);

    Task<Pop3MessageInfoCollection> ListMessagesAsync(
        bool fetchHeaders, CancellationToken token = default);

    #endregion
    #region Message

    string GetMessageUniqueId(int sequenceNumber);

    Task<string> GetMessageUniqueIdAsync(int sequenceNumber, CancellationToken token = default);

    long GetMessageSize(int sequenceNumber);

    Task<long> GetMessageSizeAsync(int sequenceNumber, CancellationToken token = default);

    Pop3MessageInfo GetMessageInfo(int sequenceNumber);

    Task<Pop3MessageInfo> GetMessageInfoAsync(
        int sequenceNumber, CancellationToken token = default);

    Pop3MessageInfo GetMessageInfo(string uniqueId);

    Task<Pop3MessageInfo> GetMessageInfoAsync(
        string uniqueId, CancellationToken token = default);

    /// <summary>
    /// FetchMessage returns a MIME MailMessage while FetchMapiMessage returns an OutlookMessage,
    /// each by sequence number or unique id.
    /// </summary>
    MailMessage FetchMessage(int sequenceNumber);

    Task<MailMessage> FetchMessageAsync(
        int sequenceNumber, CancellationToken token = default);

    MailMessage FetchMessage(string uniqueId);

    Task<MailMessage> FetchMessageAsync(
        string uniqueId, CancellationToken token = default);

    OutlookMessage FetchMapiMessage(int sequenceNumber);

    Task<OutlookMessage> FetchMapiMessageAsync(
        int sequenceNumber, CancellationToken token = default);

    OutlookMessage FetchMapiMessage(string uniqueId);

    Task<OutlookMessage> FetchMapiMessageAsync(
        string uniqueId, CancellationToken token = default);

    HeaderCollection GetMessageHeaders(int sequenceNumber);

    Task<HeaderCollection> GetMessageHeadersAsync(
        int sequenceNumber, CancellationToken token = default);

    HeaderCollection GetMessageHeaders(string uniqueId);

    Task<HeaderCollection> GetMessageHeadersAsync(
        string uniqueId, CancellationToken token = default);

    void SaveMessage(int sequenceNumber, string filePath);

    Task SaveMessageAsync(
        int sequenceNumber, string filePath, CancellationToken token = default);

    void SaveMessage(string uniqueId, string filePath);

    Task SaveMessageAsync(
        string uniqueId, string filePath, CancellationToken token = default);

    /// <summary>
    /// Saving to a Stream is offered only by sequence number; the unique-id form saves to a file
    /// path.
    /// </summary>
    void SaveMessage(int sequenceNumber, Stream stream);

    Task SaveMessageAsync(
        int sequenceNumber, Stream stream, CancellationToken token = default);

    void DeleteMessage(int sequenceNumber);

    Task DeleteMessageAsync(
        int sequenceNumber, CancellationToken token = default);

    void DeleteMessage(string uniqueId);

    Task DeleteMessageAsync(
        string uniqueId, CancellationToken token = default);

    void DeleteMessages();

    Task DeleteMessagesAsync(CancellationToken token = default);

    void UndeleteMessages();

    Task UndeleteMessagesAsync(CancellationToken token = default);

    #endregion
    #region Backup

    /// <summary>
    /// Backup is the member here that writes into an OutlookDataFile; targetFolderName defaults to
    /// "POP3 Mailbox" and progressCallback to null.
    /// </summary>
    void Backup(
        OutlookDataFile pst,
        string targetFolderName = "POP3 Mailbox",
        Action<int, int> progressCallback = null);

    Task BackupAsync(
        OutlookDataFile pst,
        string targetFolderName = "POP3 Mailbox",
        Action<int, int> progressCallback = null,
        CancellationToken token = default);

    #endregion
}
