using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Graph;

/// <summary>Client interface for Microsoft Graph (Office 365 / Microsoft 365).</summary>
public interface IOffice365Client : IDisposable
{
	/// <summary>Gets the Graph endpoint (typically "https://graph.microsoft.com/v1.0").</summary>
	string Endpoint { get; }
	
	/// <summary>Gets the token provider used for OAuth authentication.</summary>
	ITokenProvider TokenProvider { get; }

	/// <summary>Gets or sets the target user ID for impersonation. Uses via API-impersonation: /users/{id}/... instead of /me/...</summary>
	string TargetUserId { get; set; }

	/// <summary>Creates a new instance of IOffice365Client for a specific user (impersonation).</summary>
	IOffice365Client ForUser(string userPrincipalName);

	/// <summary>Lists folders under a parent folder (or root if null).</summary>
	List<GraphFolderInfo> ListFolders(string parentFolderId = null);
	
	/// <summary>Asynchronously lists folders under a parent folder (or root if null).</summary>
	Task<List<GraphFolderInfo>> ListFoldersAsync(string parentFolderId = null, CancellationToken token = default);
	
	/// <summary>Gets a specific folder by ID.</summary>
	GraphFolderInfo GetFolder(string folderId);
	
	/// <summary>Asynchronously gets a specific folder by ID.</summary>
	Task<GraphFolderInfo> GetFolderAsync(string folderId, CancellationToken token = default);
	
	/// <summary>Creates a new folder.</summary>
	GraphFolderInfo CreateFolder(string folderName, string parentFolderId = null);
	
	/// <summary>Asynchronously creates a new folder.</summary>
	Task<GraphFolderInfo> CreateFolderAsync(string folderName, string parentFolderId = null, CancellationToken token = default);
	
	/// <summary>Updates a folder's display name.</summary>
	GraphFolderInfo UpdateFolder(string folderId, string newDisplayName);
	
	/// <summary>Asynchronously updates a folder's display name.</summary>
	Task<GraphFolderInfo> UpdateFolderAsync(string folderId, string newDisplayName, CancellationToken token = default);
	
	/// <summary>Moves a folder to another destination.</summary>
	GraphFolderInfo MoveFolder(string folderId, string destinationFolderId);
	
	/// <summary>Asynchronously moves a folder to another destination.</summary>
	Task<GraphFolderInfo> MoveFolderAsync(string folderId, string destinationFolderId, CancellationToken token = default);
	
	/// <summary>Copies a folder to another destination.</summary>
	GraphFolderInfo CopyFolder(string folderId, string destinationFolderId);
	
	/// <summary>Asynchronously copies a folder to another destination.</summary>
	Task<GraphFolderInfo> CopyFolderAsync(string folderId, string destinationFolderId, CancellationToken token = default);
	
	/// <summary>Deletes a folder.</summary>
	void DeleteFolder(string folderId);
	
	/// <summary>Asynchronously deletes a folder.</summary>
	Task DeleteFolderAsync(string folderId, CancellationToken token = default);

	/// <summary>Lists messages in a folder with minimal info (no bodies).</summary>
	List<GraphMessageInfo> ListMessages(string folderId, int top = 50);
	
	/// <summary>Lists messages with advanced query options ($top, $filter, $orderby, etc.).</summary>
	List<GraphMessageInfo> ListMessages(string folderId, GraphQueryOptions options);
	
	/// <summary>Asynchronously lists messages in a folder with minimal info.</summary>
	Task<List<GraphMessageInfo>> ListMessagesAsync(string folderId, int top = 50, CancellationToken token = default);
	
	/// <summary>Asynchronously lists messages with advanced query options.</summary>
	Task<List<GraphMessageInfo>> ListMessagesAsync(string folderId, GraphQueryOptions options, CancellationToken token = default);
	
	/// <summary>Fetches and parses a message as MailMessage (MIME internally masked).</summary>
	MailMessage FetchMessage(string messageId);
	
	/// <summary>Asynchronously fetches and parses a message as MailMessage.</summary>
	Task<MailMessage> FetchMessageAsync(string messageId, CancellationToken token = default);
	
	/// <summary>Fetches a message as OutlookMessage.</summary>
	OutlookMessage FetchMapiMessage(string messageId);
	
	/// <summary>Asynchronously fetches a message as OutlookMessage.</summary>
	Task<OutlookMessage> FetchMapiMessageAsync(string messageId, CancellationToken token = default);
	
	/// <summary>Creates a draft message from MailMessage.</summary>
	GraphMessageInfo CreateMessage(string folderId, MailMessage message);
	
	/// <summary>Asynchronously creates a draft message from MailMessage.</summary>
	Task<GraphMessageInfo> CreateMessageAsync(string folderId, MailMessage message, CancellationToken token = default);
	
	/// <summary>Creates a draft message from OutlookMessage.</summary>
	GraphMessageInfo CreateMessage(string folderId, OutlookMessage message);
	
	/// <summary>Asynchronously creates a draft message from OutlookMessage.</summary>
	Task<GraphMessageInfo> CreateMessageAsync(string folderId, OutlookMessage message, CancellationToken token = default);
	
	/// <summary>Updates message properties (subject, body, read flag).</summary>
	GraphMessageInfo UpdateMessage(string messageId, string? subject = null, string? bodyHtml = null, bool? isRead = null);
	
	/// <summary>Asynchronously updates message properties.</summary>
	Task<GraphMessageInfo> UpdateMessageAsync(string messageId, string? subject = null, string? bodyHtml = null, bool? isRead = null, CancellationToken token = default);
	
	/// <summary>Moves a message to another folder.</summary>
	GraphMessageInfo MoveMessage(string messageId, string destinationFolderId);
	
	/// <summary>Asynchronously moves a message to another folder.</summary>
	Task<GraphMessageInfo> MoveMessageAsync(string messageId, string destinationFolderId, CancellationToken token = default);
	
	/// <summary>Copies a message to another folder.</summary>
	GraphMessageInfo CopyMessage(string messageId, string destinationFolderId);
	
	/// <summary>Asynchronously copies a message to another folder.</summary>
	Task<GraphMessageInfo> CopyMessageAsync(string messageId, string destinationFolderId, CancellationToken token = default);
	
	/// <summary>Sets the read flag on a message.</summary>
	void SetRead(string messageId, bool isRead = true);
	
	/// <summary>Asynchronously sets the read flag on a message.</summary>
	Task SetReadAsync(string messageId, bool isRead = true, CancellationToken token = default);
	
	/// <summary>Deletes a message.</summary>
	void DeleteMessage(string messageId);
	
	/// <summary>Asynchronously deletes a message.</summary>
	Task DeleteMessageAsync(string messageId, CancellationToken token = default);

	/// <summary>Sends a MailMessage. For larger messages with attachments, consider saving to drafts first and sending via draftId.</summary>
	void SendMail(MailMessage message, bool saveToSentItems = true);
	
	/// <summary>Asynchronously sends a MailMessage.</summary>
	Task SendMailAsync(MailMessage message, bool saveToSentItems = true, CancellationToken token = default);
	
	/// <summary>Sends an OutlookMessage.</summary>
	void SendMail(OutlookMessage message, bool saveToSentItems = true);
	
	/// <summary>Asynchronously sends an OutlookMessage.</summary>
	Task SendMailAsync(OutlookMessage message, bool saveToSentItems = true, CancellationToken token = default);

	/// <summary>Sends an existing draft message by ID.</summary>
	void SendDraft(string draftMessageId);
	
	/// <summary>Asynchronously sends an existing draft message by ID.</summary>
	Task SendDraftAsync(string draftMessageId, CancellationToken token = default);

	/// <summary>Lists attachments for a message.</summary>
	List<GraphAttachmentInfo> ListAttachments(string messageId);
	
	/// <summary>Asynchronously lists attachments for a message.</summary>
	Task<List<GraphAttachmentInfo>> ListAttachmentsAsync(string messageId, CancellationToken token = default);
	
	/// <summary>Adds an attachment. Use base64 content bytes.</summary>
	GraphAttachmentInfo AddAttachment(string messageId, string fileName, byte[] content, string contentType = "application/octet-stream", bool isInline = false, string contentId = null);
	
	/// <summary>Asynchronously adds an attachment.</summary>
	Task<GraphAttachmentInfo> AddAttachmentAsync(string messageId, string fileName, byte[] content, string contentType = "application/octet-stream", bool isInline = false, string contentId = null, CancellationToken token = default);
	
	/// <summary>Deletes an attachment from a message.</summary>
	void DeleteAttachment(string messageId, string attachmentId);
	
	/// <summary>Asynchronously deletes an attachment from a message.</summary>
	Task DeleteAttachmentAsync(string messageId, string attachmentId, CancellationToken token = default);
	
	/// <summary>Uploads a large attachment resumably.</summary>
	Task<GraphAttachmentInfo> UploadLargeAttachmentAsync(string messageId, string fileName, Stream fileStream, string contentType = "application/octet-stream", Action<long, long> progress = null, CancellationToken token = default);

	/// <summary>Lists contacts.</summary>
	List<GraphContactInfo> ListContacts(int top = 50);
	
	/// <summary>Asynchronously lists contacts.</summary>
	Task<List<GraphContactInfo>> ListContactsAsync(int top = 50, CancellationToken token = default);
	
	/// <summary>Creates a contact from MailApiContact.</summary>
	GraphContactInfo CreateContact(MailApiContact contact);
	
	/// <summary>Asynchronously creates a contact from MailApiContact.</summary>
	Task<GraphContactInfo> CreateContactAsync(MailApiContact contact, CancellationToken token = default);
	
	/// <summary>Deletes a contact by ID.</summary>
	void DeleteContact(string contactId);
	
	/// <summary>Asynchronously deletes a contact by ID.</summary>
	Task DeleteContactAsync(string contactId, CancellationToken token = default);

	/// <summary>Lists events (calendarView).</summary>
	List<GraphEventInfo> ListEvents(int top = 50);
	
	/// <summary>Asynchronously lists events (calendarView).</summary>
	Task<List<GraphEventInfo>> ListEventsAsync(int top = 50, CancellationToken token = default);
	
	/// <summary>Creates an event from MailApiCalendar.</summary>
	GraphEventInfo CreateEvent(MailApiCalendar calendarEvent);
	
	/// <summary>Asynchronously creates an event from MailApiCalendar.</summary>
	Task<GraphEventInfo> CreateEventAsync(MailApiCalendar calendarEvent, CancellationToken token = default);
	
	/// <summary>Deletes an event by ID.</summary>
	void DeleteEvent(string eventId);
	
	/// <summary>Asynchronously deletes an event by ID.</summary>
	Task DeleteEventAsync(string eventId, CancellationToken token = default);

	/// <summary>Lists tasks.</summary>
	List<GraphTaskInfo> ListTasks(string taskListId = null, int top = 50);
	
	/// <summary>Asynchronously lists tasks.</summary>
	Task<List<GraphTaskInfo>> ListTasksAsync(string taskListId = null, int top = 50, CancellationToken token = default);
	
	/// <summary>Creates a task in a task list.</summary>
	GraphTaskInfo CreateTask(MailApiTask task, string taskListId = null);
	
	/// <summary>Asynchronously creates a task in a task list.</summary>
	Task<GraphTaskInfo> CreateTaskAsync(MailApiTask task, string taskListId = null, CancellationToken token = default);
	
	/// <summary>Deletes a task from a task list.</summary>
	void DeleteTask(string taskId, string taskListId = null);
	
	/// <summary>Asynchronously deletes a task from a task list.</summary>
	Task DeleteTaskAsync(string taskId, string taskListId = null, CancellationToken token = default);

	/// <summary>Delta/sync for a mail folder. If deltaToken is null performs initial delta query.</summary>
	GraphDeltaResult SyncFolder(string folderId, string deltaToken = null);
	
	/// <summary>Asynchronously delta/sync for a mail folder.</summary>
	Task<GraphDeltaResult> SyncFolderAsync(string folderId, string deltaToken = null, CancellationToken token = default);

	/// <summary>Exports mailbox to PST file.</summary>
	Task<int> ExportMailboxToPstAsync(string outputPstPath, string folderId = "inbox", int maxItems = 1000, Action<int, int>? progress = null, CancellationToken token = default);
	
	/// <summary>Imports PST file to mailbox.</summary>
	Task<int> ImportPstToMailboxAsync(string inputPstPath, string targetFolderId = "inbox", Action<int, int>? progress = null, CancellationToken token = default);
}
