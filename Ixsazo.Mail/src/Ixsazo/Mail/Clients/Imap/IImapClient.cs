/*
 * Defines the IMAP client contract: credential checks, capability queries, folder listing,
 * selection and management, message listing, search, fetch, flagging, copy, move, append and
 * delete, folder monitoring through callbacks, and backup to or restore from an Outlook data file.
 * Many operations come as a blocking method plus a Task-returning twin whose CancellationToken is
 * optional and last. Messages are addressed either by an int sequence number or by a string unique
 * id, and most per-message operations have an overload for each. The interface extends
 * IDisposable, so an instance is meant to be disposed when work ends.
 */
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Clients.Imap;

public interface IImapClient : IDisposable
{
    string CurrentFolder { get; }

    bool ReadOnly { get; }

    ImapMailboxInfo MailboxInfo { get; }

    bool ValidateCredentials();

    Task<bool> ValidateCredentialsAsync(CancellationToken token = default);

    void Noop();

    Task NoopAsync(CancellationToken token = default);

    string[] ClientCapabilities();

    Task<string[]> ClientCapabilitiesAsync(CancellationToken token = default);

    ImapFolderCollection ListFolders(string parentFolder = null);

    Task<ImapFolderCollection> ListFoldersAsync(
        string parentFolder = null,
        CancellationToken token = default);

    ImapFolder SelectFolder(string folderName, bool readOnly = false);

    Task<ImapFolder> SelectFolderAsync(
        string folderName,
        bool readOnly = false,
        CancellationToken token = default);

    void UnselectFolder(bool doNotExpunge = false);

    Task UnselectFolderAsync(bool doNotExpunge = false, CancellationToken token = default);

    bool ExistFolder(string folderName);

    Task<bool> ExistFolderAsync(string folderName, CancellationToken token = default);

    void CreateFolder(string folderName);

    Task CreateFolderAsync(string folderName, CancellationToken token = default);

    void DeleteFolder(string folderName);

    Task DeleteFolderAsync(string folderName, CancellationToken token = default);

    void RenameFolder(string folderName, string newFolderName);

    Task RenameFolderAsync(
        string folderName,
        string newFolderName,
        CancellationToken token = default);

    ImapFolder GetFolderInfo(string folderName);

    Task<ImapFolder> GetFolderInfoAsync(string folderName, CancellationToken token = default);

    /// <summary>
    /// folderName defaults to null, the same convention ListFolders uses for parentFolder and
    /// CommitDeletes uses for folderName.
    /// </summary>
    ImapMessageInfoCollection ListMessages(string folderName = null);

    Task<ImapMessageInfoCollection> ListMessagesAsync(
        string folderName = null,
        CancellationToken token = default);

    /// <summary>
    /// ListMessage, Search, SearchUid, FetchRawEml and the flag, copy, move, delete and undelete
    /// methods have no Async counterpart, unlike FetchMessage.
    /// </summary>
    ImapMessageInfo ListMessage(int sequenceNumber);
    ImapMessageInfo ListMessage(string uniqueId);
    /// <summary>
    /// Search returns int sequence numbers and SearchUid returns string ids, the two identifier
    /// kinds the int and string overloads take. In IMAP, sequence numbers shift when messages are
    /// expunged while UIDs do not.
    /// </summary>
    int[] Search(string criteria);
    string[] SearchUid(string criteria);

    OutlookMessage FetchMessage(int sequenceNumber);

    Task<OutlookMessage> FetchMessageAsync(int sequenceNumber, CancellationToken token = default);

    OutlookMessage FetchMessage(string uniqueId);

    Task<OutlookMessage> FetchMessageAsync(string uniqueId, CancellationToken token = default);

    /// <summary>
    /// The message comes back as a string here, whereas FetchMessage returns an OutlookMessage.
    /// </summary>
    string FetchRawEml(int sequenceNumber);

    string FetchRawEml(string uniqueId);

    void AddMessageFlags(int sequenceNumber, ImapMessageFlags flags);

    void AddMessageFlags(string uniqueId, ImapMessageFlags flags);

    void RemoveMessageFlags(int sequenceNumber, ImapMessageFlags flags);

    void RemoveMessageFlags(string uniqueId, ImapMessageFlags flags);

    void SetMessageFlags(int sequenceNumber, ImapMessageFlags flags);

    void SetMessageFlags(string uniqueId, ImapMessageFlags flags);

    void CopyMessage(int sequenceNumber, string destinationFolder);

    void CopyMessage(string uniqueId, string destinationFolder);

    void MoveMessage(int sequenceNumber, string destinationFolder);

    void MoveMessage(string uniqueId, string destinationFolder);

    /// <summary>
    /// folderName defaults to INBOX and flags to null, which the language allows only because
    /// ImapMessageFlags is a reference type; the result is a string.
    /// </summary>
    string AppendMessage(
        OutlookMessage message, string folderName = "INBOX", ImapMessageFlags flags = null);

    Task<string> AppendMessageAsync(
        OutlookMessage message,
        string folderName = "INBOX",
        ImapMessageFlags flags = null,
        CancellationToken token = default);

    /// <summary>
    /// The batch form takes no flags parameter and returns one AppendMessagesResult.
    /// </summary>
    AppendMessagesResult AppendMessages(
        IEnumerable<OutlookMessage> messages, string folderName = "INBOX");

    Task<AppendMessagesResult> AppendMessagesAsync(
        IEnumerable<OutlookMessage> messages,
        string folderName = "INBOX",
        CancellationToken token = default);

    void DeleteMessage(int sequenceNumber);

    void DeleteMessage(string uniqueId);

    void UndeleteMessage(int sequenceNumber);

    void UndeleteMessage(string uniqueId);

    void CommitDeletes(string folderName = null);

    Task CommitDeletesAsync(string folderName = null, CancellationToken token = default);

    /// <summary>
    /// errorCallback is optional, and StopMonitoring's folderName defaults to null; neither method
    /// has an Async form.
    /// </summary>
    void StartMonitoring(
        string folderName,
        ImapMonitoringEventHandler callback,
        ImapMonitoringErrorEventHandler errorCallback = null);

    void StopMonitoring(string folderName = null);

    /// <summary>
    /// Backup takes the OutlookDataFile plus optional target folder name, settings and an
    /// Action&lt;int, int&gt; progress callback, all null by default; Restore reads from a
    /// DataFolder and targets INBOX unless another folder is given.
    /// </summary>
    void Backup(
        OutlookDataFile pst,
        string targetPstFolder = null,
        BackupSettings settings = null,
        Action<int, int> progress = null);

    Task BackupAsync(
        OutlookDataFile pst,
        string targetPstFolder = null,
        BackupSettings settings = null,
        Action<int, int> progress = null,
        CancellationToken token = default);

    void Restore(DataFolder pstFolder, string imapFolder = "INBOX", Action<int, int> progress = null);

    Task RestoreAsync(
        DataFolder pstFolder,
        string imapFolder = "INBOX",
        Action<int, int> progress = null,
        CancellationToken token = default);
}
