namespace Ixsazo.Mail.Clients.Google;

/// <summary>
/// Well-known Gmail label IDs.
/// </summary>
public static class KnownLabels
{
	/// <summary>Inbox label.</summary>
	public const string Inbox = "INBOX";

	/// <summary>Sent label.</summary>
	public const string Sent = "SENT";

	/// <summary>Draft label.</summary>
	public const string Draft = "DRAFT";

	/// <summary>Trash label.</summary>
	public const string Trash = "TRASH";

	/// <summary>Spam label.</summary>
	public const string Spam = "SPAM";

	/// <summary>Starred label.</summary>
	public const string Starred = "STARRED";

	/// <summary>Unread label.</summary>
	public const string Unread = "UNREAD";

	/// <summary>Important label.</summary>
	public const string Important = "IMPORTANT";

	/// <summary>Personal category label.</summary>
	public const string CategoryPersonal = "CATEGORY_PERSONAL";

	/// <summary>Social category label.</summary>
	public const string CategorySocial = "CATEGORY_SOCIAL";

	/// <summary>Promotions category label.</summary>
	public const string CategoryPromotions = "CATEGORY_PROMOTIONS";

	/// <summary>Updates category label.</summary>
	public const string CategoryUpdates = "CATEGORY_UPDATES";

	/// <summary>Forums category label.</summary>
	public const string CategoryForums = "CATEGORY_FORUMS";
}
