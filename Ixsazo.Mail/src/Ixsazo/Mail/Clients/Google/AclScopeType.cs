namespace Ixsazo.Mail.Clients.Google;

/// <summary>Specifies the scope of an access control list (ACL) rule.</summary>
public enum AclScopeType
{
	/// <summary>Default scope (used for public calendars).</summary>
	Default,

	/// <summary>Scope for a specific user.</summary>
	User,

	/// <summary>Scope for a Google group.</summary>
	Group,

	/// <summary>Scope for a Google Apps domain.</summary>
	Domain
}
