namespace Ixsazo.Mail.Clients.Exchange;

/// <summary>An enum representing the types of folders in Exchange</summary>
/// <revision>5 Feb 2026</revision>
public enum ExchangeFolderType
{
	/// <summary>
	/// Members carry implicit values from zero in declaration order, so inserting or reordering
	/// changes stored values.
	/// </summary>
	Normal,
	Inbox,
	Drafts,
	SentItems,
	DeletedItems,
	Outbox,
	JunkEmail,
	Calendar,
	Contacts,
	Tasks,
	Notes,
	Root
}
