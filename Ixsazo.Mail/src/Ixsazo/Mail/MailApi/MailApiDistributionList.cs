using Ixsazo.Mail.Common;
using StringTables;

namespace Ixsazo.Mail.MailApi;

/// <summary>
/// A distribution list (MAPI <c>IPM.DistList</c>): a named group of
/// recipients, each member carrying its own display name, address and
/// address type. When materialised as an <see cref="OutlookMessage"/>,
/// every member is carried as a To: recipient.
/// </summary>
public class MailApiDistributionList : MailApiMessageItemBase
{
	/// <summary>
	/// MAPI <c>IPM.DistList</c>. See <see cref="MailApiItemType.DistList"/>.
	/// </summary>
	public override MailApiItemType SupportedType => MailApiItemType.DistList;

	/// <summary>
	/// The display name of the group itself (the subject of the message).
	/// </summary>
	public string DisplayName
	{
		// The group name and the message subject are one value, so setting either changes both.
		get => Subject;
		set => Subject = value;
	}

	/// <summary>
	/// The collection of members of this distribution list.
	/// </summary>
	public MailApiDistributionListMemberCollection Members => members;

	/// <summary>
	/// See <see cref="Members"/>.
	/// </summary>
	private readonly MailApiDistributionListMemberCollection members = new MailApiDistributionListMemberCollection();

	public MailApiDistributionList()
	{
		// Every constructor chains here, so a new list always starts with the distribution-list
		// message class.
		MessageClass = StringTable.fka();
	}

	public MailApiDistributionList(string displayName, string body) : this()
	{
		DisplayName = displayName;
		Body = body;
	}

	/// <summary>
	/// Members are copied one by one into this list's own collection, so later changes to the
	/// passed collection do not affect this list.
	/// </summary>
	public MailApiDistributionList(string displayName, MailApiDistributionListMemberCollection? members = null)
		: this()
	{
		DisplayName = displayName;
		if (members != null)
		{
			foreach (MailApiDistributionListMember member in members)
			{
				Members.Add(member);
			}
		}
	}

	/// <summary>
	/// Add a member with a display name and an address.
	/// </summary>
	public void AddMember(string displayName, string emailAddress, string addressType = "SMTP")
	{
		Members.Add(new MailApiDistributionListMember(displayName, emailAddress, addressType));
	}

	/// <summary>
	/// Wrap an <see cref="OutlookMessage"/> as a distribution list: its
	/// recipients become members and its Entry ID becomes the item ID.
	/// </summary>
	/// <exception cref="ArgumentNullException"/>
	public MailApiDistributionList(OutlookMessage message) : this()
	{
		// The check runs before any property is read, so a null message throws instead of leaving
		// a half-built list.
		if (message == null)
		{
			throw new ArgumentNullException(StringTable.eut());
		}

		// Property 0x3001001F, the same one written in GetUnderlyingMessage, wins over the subject
		// when present, so a round trip keeps the group name.
		Subject = message.GetStringProperty(0x3001001Fu) ?? message.Subject;
		Body = message.Body;
		BodyHtml = message.BodyHtml;
		BodyRtf = message.BodyRtf;
		// A blank message class falls back to the distribution-list class, so a list is never left
		// without one.
		MessageClass = string.IsNullOrWhiteSpace(message.MessageClass) ? StringTable.fka() : message.MessageClass;
		ItemId = message.EntryId;

		// Each recipient becomes a member regardless of its recipient type; that type and any
		// per-recipient entry ID are not carried over.
		foreach (MailApiRecipient recipient in message.Recipients)
		{
			Members.Add(new MailApiDistributionListMember(recipient.DisplayName, recipient.EmailAddress,
				recipient.AddressType));
		}

		// Attachment objects are shared with the source message, not copied.
		foreach (MailApiAttachment attachment in message.Attachments)
		{
			Attachments.Add(attachment);
		}
	}

	/// <summary>
	/// Materialise this distribution list as an <see cref="OutlookMessage"/>,
	/// carrying the group name as its subject and display name and every
	/// member as a <see cref="Common.MailApiRecipientType.To"/> recipient.
	/// </summary>
	public override OutlookMessage GetUnderlyingMessage()
	{
		// Every member becomes a To recipient, and member entry IDs are not written out.
		OutlookMessage message = new OutlookMessage(StringTable.ghx(), StringTable.etx(), DisplayName, Body)
		{
			MessageClass = MessageClass,
			EntryId = ItemId
		};

		// HTML and RTF bodies are set only when non-empty, so blank values never overwrite
		// whatever the message constructor set.
		if (!string.IsNullOrEmpty(BodyHtml))
		{
			message.BodyHtml = BodyHtml;
		}

		if (!string.IsNullOrEmpty(BodyRtf))
		{
			message.BodyRtf = BodyRtf;
		}

		// The group name is written both as subject and as property 0x3001001F so the wrapping
		// constructor can read it back.
		message.SetProperty(new MailApiProperty(0x3001001Fu, DisplayName));

		foreach (MailApiDistributionListMember member in Members)
		{
			message.Recipients.Add(new MailApiRecipient(member.EmailAddress, member.DisplayName,
				Common.MailApiRecipientType.To)
			{
				AddressType = member.AddressType
			});
		}

		foreach (MailApiAttachment attachment in Attachments)
		{
			message.Attachments.Add(attachment);
		}

		return message;
	}
}
