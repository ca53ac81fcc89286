namespace Ixsazo.Mail.Clients.Graph;

/// <summary>Well-known Microsoft Graph folder IDs.</summary>
public static class KnownFolders
{
	/// <summary>Inbox folder.</summary>
	public const string Inbox = "inbox";
	
	/// <summary>Drafts folder.</summary>
	public const string Drafts = "drafts";
	
	/// <summary>Sent items folder.</summary>
	public const string SentItems = "sentitems";
	
	/// <summary>Deleted items folder.</summary>
	public const string DeletedItems = "deleteditems";
	
	/// <summary>Archive folder.</summary>
	public const string Archive = "archive";
	
	/// <summary>Junk email folder.</summary>
	public const string JunkEmail = "junkemail";
	
	/// <summary>Outbox folder.</summary>
	public const string Outbox = "outbox";
	
	/// <summary>Clutter folder.</summary>
	public const string Clutter = "clutter";
	
	/// <summary>Conflicts folder.</summary>
	public const string Conflicts = "conflicts";
	
	/// <summary>Conversation history folder.</summary>
	public const string ConversationHistory = "conversationhistory";
	
	/// <summary>Local failures folder.</summary>
	public const string LocalFailures = "localfailures";
	
	/// <summary>Message folder root.</summary>
	public const string MsgFolderRoot = "msgfolderroot";
	
	/// <summary>Recoverable items deletions folder.</summary>
	public const string RecoverableItemsDeletions = "recoverableitemsdeletions";
	
	/// <summary>Scheduled folder.</summary>
	public const string Scheduled = "scheduled";
	
	/// <summary>Search folders folder.</summary>
	public const string SearchFolders = "searchfolders";
	
	/// <summary>Server failures folder.</summary>
	public const string ServerFailures = "serverfailures";
	
	/// <summary>Sync issues folder.</summary>
	public const string SyncIssues = "syncissues";
	
	/// <summary>Contacts folder.</summary>
	public const string Contacts = "contacts";
	
	/// <summary>Contact folders folder.</summary>
	public const string ContactFolders = "contactFolders";
	
	/// <summary>Calendars folder.</summary>
	public const string Calendars = "calendars";
	
	/// <summary>Todo tasks folder.</summary>
	public const string TodoTasks = "todoTasks";
}
