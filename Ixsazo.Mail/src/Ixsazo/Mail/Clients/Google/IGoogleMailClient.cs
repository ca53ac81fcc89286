using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Google;

/// <summary>
/// Client interface for Gmail API v1 and Google Calendar v3.
/// </summary>
public interface IGoogleMailClient : IDisposable
{
	/// <summary>Gets or sets the OAuth 2.0 access token. If not set, will auto-acquire from ADC/service account.</summary>
	string AccessToken { get; set; }
	
	/// <summary>Gets or sets the default user email address (for impersonation).</summary>
	string DefaultEmail { get; set; }

	/// <summary>Creates a new instance of IGoogleMailClient for a specific user (impersonation).</summary>
	IGoogleMailClient ForUser(string userEmail);

	#region Gmail API
	/// <summary>Lists all labels (folders) in the mailbox.</summary>
	List<GmailLabel> ListLabels();
	
	/// <summary>Asynchronously lists all labels (folders) in the mailbox.</summary>
	Task<List<GmailLabel>> ListLabelsAsync(CancellationToken cancellationToken = default);
	
	/// <summary>Creates a label with the specified name.</summary>
	GmailLabel CreateLabel(string labelName);
	
	/// <summary>Asynchronously creates a label with the specified name.</summary>
	Task<GmailLabel> CreateLabelAsync(string labelName, CancellationToken cancellationToken = default);
	
	/// <summary>Deletes a label by ID.</summary>
	void DeleteLabel(string labelId);
	
	/// <summary>Asynchronously deletes a label by ID.</summary>
	Task DeleteLabelAsync(string labelId, CancellationToken cancellationToken = default);
	
	/// <summary>Modifies labels on a message.</summary>
	void ModifyMessageLabels(string messageId, IEnumerable<string> addLabels = null, IEnumerable<string> removeLabels = null);
	
	/// <summary>Asynchronously modifies labels on a message.</summary>
	Task ModifyMessageLabelsAsync(string messageId, IEnumerable<string> addLabels = null, IEnumerable<string> removeLabels = null, CancellationToken cancellationToken = default);
	
	/// <summary>Lists messages with minimal info (no bodies/attachments).</summary>
	List<GmailMessageInfo> ListMessages();
	
	/// <summary>Lists messages matching the specified query.</summary>
	List<GmailMessageInfo> ListMessages(string query, int maxResults = 50);
	
	/// <summary>Lists messages with search options.</summary>
	List<GmailMessageInfo> ListMessages(GmailSearchOptions options);
	
	/// <summary>Asynchronously lists messages with search options.</summary>
	Task<List<GmailMessageInfo>> ListMessagesAsync(GmailSearchOptions options, CancellationToken cancellationToken = default);

	/// <summary>Asynchronously lists messages (inbox).</summary>
	Task<List<GmailMessageInfo>> ListMessagesAsync(CancellationToken cancellationToken = default);
	
	/// <summary>Fetches and parses a single message (MIME internally) into MailMessage.</summary>
	MailMessage FetchMessage(string id);
	
	/// <summary>Asynchronously fetches and parses a single message into MailMessage.</summary>
	Task<MailMessage> FetchMessageAsync(string id, CancellationToken cancellationToken = default);
	
	/// <summary>Fetches a message as OutlookMessage (if Gmail API supports raw format or constructs from JSON).</summary>
	OutlookMessage FetchMapiMessage(string id);
	
	/// <summary>Asynchronously fetches a message as OutlookMessage.</summary>
	Task<OutlookMessage> FetchMapiMessageAsync(string id, CancellationToken cancellationToken = default);

	/// <summary>Sends a message via Gmail API messages.send.</summary>
	string SendMessage(MailMessage msg);
	
	/// <summary>Asynchronously sends a message via Gmail API messages.send.</summary>
	Task<string> SendMessageAsync(MailMessage msg, CancellationToken cancellationToken = default);

	/// <summary>Sends a message via Gmail API messages.send using OutlookMessage.</summary>
	string SendMessage(OutlookMessage msg);
	
	/// <summary>Asynchronously sends a message via Gmail API messages.send using OutlookMessage.</summary>
	Task<string> SendMessageAsync(OutlookMessage msg, CancellationToken cancellationToken = default);
	
	/// <summary>Creates a draft from MailMessage.</summary>
	string CreateDraft(MailMessage msg);
	
	/// <summary>Asynchronously creates a draft from MailMessage.</summary>
	Task<string> CreateDraftAsync(MailMessage msg, CancellationToken cancellationToken = default);

	/// <summary>Appends a message to a label (INBOX by default) by creating a draft with labelIds and sending.</summary>
	string AppendMessage(MailMessage msg, string labelName = null);
	
	/// <summary>Asynchronously appends a message to a label (INBOX by default).</summary>
	Task<string> AppendMessageAsync(MailMessage msg, string labelName = null, CancellationToken cancellationToken = default);
	
	/// <summary>Deletes message to Trash or permanently (if moveToTrash=false).</summary>
	void DeleteMessage(string id, bool moveToTrash = true);
	
	/// <summary>Asynchronously deletes message to Trash or permanently.</summary>
	Task DeleteMessageAsync(string id, bool moveToTrash = true, CancellationToken cancellationToken = default);
	
	/// <summary>Batch delete (move to trash) up to 1000 IDs.</summary>
	void BatchDeleteMessages(IEnumerable<string> ids);
	
	/// <summary>Asynchronously batch deletes messages (move to trash) up to 1000 IDs.</summary>
	Task BatchDeleteMessagesAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default);
	#endregion

	#region GCal API
	/// <summary>Lists calendars in the user's calendar list.</summary>
	List<Calendar> ListCalendars();
	
	/// <summary>Asynchronously lists calendars in the user's calendar list.</summary>
	Task<List<Calendar>> ListCalendarsAsync(CancellationToken cancellationToken = default);

	/// <summary>Creates a new calendar.</summary>
	Calendar CreateCalendar(Calendar calendar);
	
	/// <summary>Asynchronously creates a new calendar.</summary>
	Task<Calendar> CreateCalendarAsync(Calendar calendar, CancellationToken cancellationToken = default);

	/// <summary>Fetches a calendar by its ID.</summary>
	Calendar FetchCalendar(string calendarId);
	
	/// <summary>Asynchronously fetches a calendar by its ID.</summary>
	Task<Calendar> FetchCalendarAsync(string calendarId, CancellationToken cancellationToken = default);
	
	/// <summary>Deletes a calendar by its ID.</summary>
	void DeleteCalendar(string calendarId);
	
	/// <summary>Asynchronously deletes a calendar by its ID.</summary>
	Task DeleteCalendarAsync(string calendarId, CancellationToken cancellationToken = default);
	
	/// <summary>Lists events from a calendar.</summary>
	List<MailApiCalendar> ListAppointments(string calendarId);
	
	/// <summary>Asynchronously lists events from a calendar.</summary>
	Task<List<MailApiCalendar>> ListAppointmentsAsync(string calendarId, CancellationToken cancellationToken = default);
	
	/// <summary>Creates an appointment in a calendar.</summary>
	MailApiCalendar CreateAppointment(string calendarId, MailApiCalendar appointment);
	
	/// <summary>Asynchronously creates an appointment in a calendar.</summary>
	Task<MailApiCalendar> CreateAppointmentAsync(string calendarId, MailApiCalendar appointment, CancellationToken cancellationToken = default);

	/// <summary>Deletes an appointment from a calendar.</summary>
	void DeleteAppointment(string calendarId, string appointmentId);
	
	/// <summary>Asynchronously deletes an appointment from a calendar.</summary>
	Task DeleteAppointmentAsync(string calendarId, string appointmentId, CancellationToken cancellationToken = default);
	#endregion

	#region Contacts
	/// <summary>Gets all contacts (People API).</summary>
	GoogleContact[] GetAllContacts();
	
	/// <summary>Asynchronously gets all contacts (People API).</summary>
	Task<GoogleContact[]> GetAllContactsAsync(CancellationToken cancellationToken = default);

	/// <summary>Creates a contact.</summary>
	string CreateContact(GoogleContact contact);
	
	/// <summary>Asynchronously creates a contact.</summary>
	Task<string> CreateContactAsync(GoogleContact contact, CancellationToken cancellationToken = default);
	
	/// <summary>Deletes a contact.</summary>
	void DeleteContact(string contactId);
	
	/// <summary>Asynchronously deletes a contact.</summary>
	Task DeleteContactAsync(string contactId, CancellationToken cancellationToken = default);
	#endregion
	
	#region Filters
	/// <summary>Lists all filters.</summary>
	List<Filter> ListFilters();
	
	/// <summary>Asynchronously lists all filters.</summary>
	Task<List<Filter>> ListFiltersAsync(CancellationToken cancellationToken = default);

	/// <summary>Creates a filter.</summary>
	string CreateFilter(Filter filter);
	
	/// <summary>Asynchronously creates a filter.</summary>
	Task<string> CreateFilterAsync(Filter filter, CancellationToken cancellationToken = default);
	
	/// <summary>Deletes a filter.</summary>
	void DeleteFilter(string id);
	
	/// <summary>Asynchronously deletes a filter.</summary>
	Task DeleteFilterAsync(string id, CancellationToken cancellationToken = default);
	#endregion

	#region PST Synchronization
	/// <summary>Synchronizes the mailbox with a PST file.</summary>
	void SynchronizeTo(OutlookDataFile pst, string rootFolderName = "Gmail Mailbox");
	
	/// <summary>Asynchronously synchronizes the mailbox with a PST file.</summary>
	Task SynchronizeToAsync(OutlookDataFile pst, string rootFolderName = "Gmail Mailbox", CancellationToken cancellationToken = default);
	
	/// <summary>Exports mailbox to PST file.</summary>
	Task<int> ExportMailboxToPstAsync(string outputPstPath, string query = "label:INBOX", int maxItems = 1000, Action<int, int> progress = null, CancellationToken cancellationToken = default);
	
	/// <summary>Imports PST file to mailbox.</summary>
	Task<int> ImportPstToMailboxAsync(string inputPstPath, string labelName = "Imported PST", Action<int, int> progress = null, CancellationToken cancellationToken = default);
	#endregion
}
