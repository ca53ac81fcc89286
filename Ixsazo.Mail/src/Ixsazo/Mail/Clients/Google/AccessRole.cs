namespace Ixsazo.Mail.Clients.Google;

/// <summary>
/// Specifies the level of access granted on a calendar.
/// </summary>
public enum AccessRole
{
	/// <summary>No access.</summary>
	None,

	/// <summary>Free busy information only.</summary>
	FreeBusyReader,

	/// <summary>Read access.</summary>
	Reader,

	/// <summary>Read and write access.</summary>
	Writer,

	/// <summary>Full control including ACL management.</summary>
	Owner
}
