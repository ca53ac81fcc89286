using Ixsazo.Mail.Common;
using StringTables;

namespace Ixsazo.Mail.MailApi;

/// <summary>
/// A member of a <see cref="MailApiDistributionList"/> (MAPI
/// <c>IPM.DistList</c>): a display name, an address, an address type and
/// an optional per-member Entry ID.
/// </summary>
public class MailApiDistributionListMember
{
	public string DisplayName
	{
		get => displayName;
		set => displayName = value;
	}

	public string EmailAddress
	{
		get => emailAddress;
		set => emailAddress = value;
	}

	public string AddressType
	{
		get => addressType;
		set => addressType = value;
	}

	/// <summary>
	/// Left null unless set; neither constructor assigns it.
	/// </summary>
	public byte[] EntryId
	{
		get => entryId;
		set => entryId = value;
	}

	private string displayName = string.Empty;

	private string emailAddress = string.Empty;

	/// <summary>
	/// The parameterless constructor takes the address type from the string table, while the other
	/// constructor defaults to "SMTP".
	/// </summary>
	private string addressType = StringTable.exo();

	/// <summary>
	/// Per-member Entry ID bytes; <c>null</c> unless set.
	/// </summary>
	private byte[] entryId;

	public MailApiDistributionListMember()
	{
	}

	public MailApiDistributionListMember(string displayName, string emailAddress,
		string addressType = "SMTP")
	{
		DisplayName = displayName;
		EmailAddress = emailAddress;
		AddressType = addressType;
	}
}
