using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Exchange;

/// <summary>
/// Interface for Exchange Web Services (EWS) operations.
/// </summary>
public interface IExchangeService : IDisposable
{
	/// <summary>Gets the mailbox URI (ews endpoint).</summary>
	string MailboxUri { get; }
	
	/// <summary>Gets the detected Exchange server version.</summary>
	ExchangeVersion ServerVersion { get; }
	
	/// <summary>Gets or sets the user to impersonate.</summary>
	string ImpersonatedUser { get; set; }
	
	/// <summary>Creates a new service instance with a different user context (impersonation).</summary>
	IExchangeService ForUser(string userEmail);

	// 1. Folders
	/// <summary>Gets mailbox information.</summary>
	ExchangeMailboxInfo GetMailboxInfo();
	
	/// <summary>Gets mailbox information for a specific mailbox.</summary>
	ExchangeMailboxInfo GetMailboxInfo(string mailbox);
	
	/// <summary>Gets folder information by URI.</summary>
	ExchangeFolder GetFolderInfo(string folderUri);
	
	/// <summary>Asynchronously gets folder information by URI.</summary>
	Task<ExchangeFolder> GetFolderInfoAsync(string folderUri, CancellationToken token = default);
	
	/// <summary>Lists subfolders of the specified parent folder.</summary>
	ExchangeFolderCollection ListSubFolders(string parentFolderUri = "msgfolderroot");
	
	/// <summary>Lists subfolders of the specified parent folder in a specific mailbox.</summary>
	ExchangeFolderCollection ListSubFolders(string mailbox, string parentFolderUri);
	
	/// <summary>Asynchronously lists subfolders of the specified parent folder.</summary>
	Task<ExchangeFolderCollection> ListSubFoldersAsync(string parentFolderUri = "msgfolderroot", CancellationToken token = default);
	
	/// <summary>Asynchronously lists subfolders of the specified parent folder in a specific mailbox.</summary>
	Task<ExchangeFolderCollection> ListSubFoldersAsync(string mailbox, string parentFolderUri, CancellationToken token = default);
	
	/// <summary>Creates a new folder.</summary>
	ExchangeFolder CreateFolder(string parentFolderUri, string folderName, string folderClass = "IPF.Note");
	
	/// <summary>Asynchronously creates a new folder.</summary>
	Task<ExchangeFolder> CreateFolderAsync(string parentFolderUri, string folderName, string folderClass = "IPF.Note", CancellationToken token = default);
	
	/// <summary>Deletes a folder.</summary>
	void DeleteFolder(string folderUri, bool deletePermanently = false);
	
	/// <summary>Asynchronously deletes a folder.</summary>
	Task DeleteFolderAsync(string folderUri, bool deletePermanently = false, CancellationToken token = default);
	
	/// <summary>Empties a folder.</summary>
	void EmptyFolder(string folderUri, DeletionType options = DeletionType.MoveToDeletedItems, bool deleteSubFolders = true);
	
	/// <summary>Asynchronously empties a folder.</summary>
	Task EmptyFolderAsync(string folderUri, DeletionType options = DeletionType.MoveToDeletedItems, bool deleteSubFolders = true, CancellationToken token = default);

	/// <summary>Checks if a folder exists.</summary>
	bool FolderExists(string parentFolderUri, string folderName);

	// 2. Messages
	/// <summary>Lists messages in a folder.</summary>
	ExchangeMessageSummaryCollection ListMessages(string folderUri);
	
	/// <summary>Lists messages with maximum count limit.</summary>
	ExchangeMessageSummaryCollection ListMessages(string folderUri, int maxNumberOfMessages);
	
	/// <summary>Lists messages matching search query.</summary>
	ExchangeMessageSummaryCollection ListMessages(string folderUri, string searchQuery, int maxNumberOfMessages = 100);
	
	/// <summary>Asynchronously lists messages in a folder.</summary>
	Task<ExchangeMessageSummaryCollection> ListMessagesAsync(string folderUri, CancellationToken token = default);
	
	/// <summary>Asynchronously lists messages with count limit and optional search.</summary>
	Task<ExchangeMessageSummaryCollection> ListMessagesAsync(string folderUri, int maxNumberOfMessages, string searchQuery = null, CancellationToken token = default);
	
	/// <summary>Fetches a message as MailMessage.</summary>
	MailMessage FetchMessage(string messageUri);
	
	/// <summary>Asynchronously fetches a message as MailMessage.</summary>
	Task<MailMessage> FetchMessageAsync(string messageUri, CancellationToken token = default);
	
	/// <summary>Fetches an item as OutlookMessage.</summary>
	OutlookMessage FetchItem(string itemUri);
	
	/// <summary>Asynchronously fetches an item as OutlookMessage.</summary>
	Task<OutlookMessage> FetchItemAsync(string itemUri, CancellationToken token = default);
	
	/// <summary>Sends a MailMessage.</summary>
	void Send(MailMessage message);
	
	/// <summary>Asynchronously sends a MailMessage.</summary>
	Task SendAsync(MailMessage message, CancellationToken token = default);

	/// <summary>Sends an OutlookMessage.</summary>
	void Send(OutlookMessage message);
	
	/// <summary>Asynchronously sends an OutlookMessage.</summary>
	Task SendAsync(OutlookMessage message, CancellationToken token = default);

	/// <summary>Creates a draft message.</summary>
	string CreateDraft(MailMessage message, string folderUri = "drafts");
	
	/// <summary>Asynchronously creates a draft message.</summary>
	Task<string> CreateDraftAsync(MailMessage message, string folderUri = "drafts", CancellationToken token = default);

	/// <summary>Appends a MailMessage to a folder.</summary>
	string AppendMessage(string folderUri, MailMessage message);
	
	/// <summary>Asynchronously appends a MailMessage to a folder.</summary>
	Task<string> AppendMessageAsync(string folderUri, MailMessage message, CancellationToken token = default);

	/// <summary>Appends an OutlookMessage to a folder.</summary>
	string AppendMessage(string folderUri, OutlookMessage message);
	
	/// <summary>Asynchronously appends an OutlookMessage to a folder.</summary>
	Task<string> AppendMessageAsync(string folderUri, OutlookMessage message, CancellationToken token = default);
	
	/// <summary>Appends multiple MailMessages to a folder.</summary>
	string[] AppendMessages(string folderUri, IEnumerable<MailMessage> messages);
	
	/// <summary>Asynchronously appends multiple MailMessages to a folder.</summary>
	Task<string[]> AppendMessagesAsync(string folderUri, IEnumerable<MailMessage> messages, CancellationToken token = default);

	/// <summary>Appends multiple OutlookMessages to a folder.</summary>
	string[] AppendMessages(string folderUri, IEnumerable<OutlookMessage> messages);
	
	/// <summary>Asynchronously appends multiple OutlookMessages to a folder.</summary>
	Task<string[]> AppendMessagesAsync(string folderUri, IEnumerable<OutlookMessage> messages, CancellationToken token = default);
	
	/// <summary>Sets the read flag on a message.</summary>
	void SetReadFlag(string messageUri, bool isRead = true);
	
	/// <summary>Asynchronously sets the read flag on a message.</summary>
	Task SetReadFlagAsync(string messageUri, bool isRead = true, CancellationToken token = default);
	
	/// <summary>Deletes an item.</summary>
	void DeleteItem(string itemUri, DeletionType options = DeletionType.MoveToDeletedItems);
	
	/// <summary>Asynchronously deletes an item.</summary>
	Task DeleteItemAsync(string itemUri, DeletionType options = DeletionType.MoveToDeletedItems, CancellationToken token = default);
	
	/// <summary>Deletes multiple items.</summary>
	void DeleteItems(IEnumerable<string> itemUris, DeletionType options = DeletionType.MoveToDeletedItems);
	
	/// <summary>Asynchronously deletes multiple items.</summary>
	Task DeleteItemsAsync(IEnumerable<string> itemUris, DeletionType options = DeletionType.MoveToDeletedItems, CancellationToken token = default);
	
	/// <summary>Moves an item to another folder and returns the new URI.</summary>
	string MoveItem(string itemUri, string destinationFolderUri);

	/// <summary>Copies an item to another folder and returns the new URI.</summary>
	string CopyItem(string itemUri, string destinationFolderUri);

	// 3. Contacts
	/// <summary>Lists contacts in a folder.</summary>
	IEnumerable<MailApiContact> ListContacts(string contactsFolderUri = "contacts");
	
	/// <summary>Asynchronously lists contacts in a folder.</summary>
	Task<IEnumerable<MailApiContact>> ListContactsAsync(string contactsFolderUri = "contacts", CancellationToken token = default);
	
	/// <summary>Creates a contact in a folder.</summary>
	string CreateContact(MailApiContact contact, string contactsFolderUri = "contacts");
	
	/// <summary>Asynchronously creates a contact in a folder.</summary>
	Task<string> CreateContactAsync(MailApiContact contact, string contactsFolderUri = "contacts", CancellationToken token = default);

	// 4. Calendar
	/// <summary>Lists appointments in a folder.</summary>
	IEnumerable<MailApiCalendar> ListAppointments(string calendarFolderUri = "calendar", DateTime? startTime = null, DateTime? endTime = null);
	
	/// <summary>Asynchronously lists appointments in a folder.</summary>
	Task<IEnumerable<MailApiCalendar>> ListAppointmentsAsync(string calendarFolderUri = "calendar", DateTime? startTime = null, DateTime? endTime = null, CancellationToken token = default);
	
	/// <summary>Creates an appointment in a folder.</summary>
	string CreateAppointment(MailApiCalendar appointment, string calendarFolderUri = "calendar");
	
	/// <summary>Asynchronously creates an appointment in a folder.</summary>
	Task<string> CreateAppointmentAsync(MailApiCalendar appointment, string calendarFolderUri = "calendar", CancellationToken token = default);
	
	/// <summary>Cancels an appointment.</summary>
	void CancelAppointment(string uniqueId);
	
	/// <summary>Asynchronously cancels an appointment.</summary>
	Task CancelAppointmentAsync(string uniqueId, CancellationToken token = default);

	// 5. Sync
	/// <summary>Synchronizes folder changes since last sync.</summary>
	SyncFolderResult SyncFolder(string folderUri, string syncState = null);
	
	/// <summary>Synchronizes folder changes using sync state.</summary>
	SyncFolderResult SyncFolder(SyncState syncState);
	
	/// <summary>Asynchronously synchronizes folder changes using sync state.</summary>
	Task<SyncFolderResult> SyncFolderAsync(SyncState syncState, CancellationToken token = default);

	// 6. Backup
	/// <summary>Backs up folders to a PST file.</summary>
	void Backup(OutlookDataFile pst, ExchangeFolderCollection folders = null, BackupOptions options = BackupOptions.Recursive);
	
	/// <summary>Asynchronously backs up folders to a PST file.</summary>
	Task BackupAsync(OutlookDataFile pst, ExchangeFolderCollection folders = null, BackupOptions options = BackupOptions.Recursive, CancellationToken token = default);
	
	/// <summary>Restores items from a PST file.</summary>
	void Restore(OutlookDataFile pst, string targetFolderUri = null);
	
	/// <summary>Asynchronously restores items from a PST file.</summary>
	Task RestoreAsync(OutlookDataFile pst, string targetFolderUri = null, CancellationToken token = default);

	// 7. PST Export/Import
	/// <summary>Exports mailbox to PST file.</summary>
	void ExportMailboxToPst(string pstPath, Action<string, int, int> progressCallback = null);
	
	/// <summary>Asynchronously exports mailbox to PST file.</summary>
	Task ExportMailboxToPstAsync(string pstPath, Action<string, int, int> progressCallback = null, CancellationToken token = default);
	
	/// <summary>Imports PST file to mailbox.</summary>
	void ImportPstToMailbox(string pstPath, string targetFolderUri = null, Action<string, int, int> progressCallback = null);
	
	/// <summary>Asynchronously imports PST file to mailbox.</summary>
	Task ImportPstToMailboxAsync(string pstPath, string targetFolderUri = null, Action<string, int, int> progressCallback = null, CancellationToken token = default);
}
