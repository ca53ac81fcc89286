namespace Ixsazo.Mail.MailApi;

/// <summary>
/// A collection of <see cref="MailApiDistributionListMember"/> objects.
/// </summary>
public class MailApiDistributionListMemberCollection : List<MailApiDistributionListMember>
{
	/// <summary>
	/// This is a plain list; it accepts duplicate members and null entries.
	/// </summary>
	public MailApiDistributionListMemberCollection()
	{
	}
}
