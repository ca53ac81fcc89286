namespace Ixsazo.Mail.Clients.Graph;

/// <summary>Metadata of a contact.</summary>
public class GraphContactInfo
{
	/// <summary>Gets or sets the contact id.</summary>
	public string Id { get; set; } = string.Empty;

	/// <summary>Gets or sets the display name.</summary>
	public string DisplayName { get; set; } = string.Empty;

	/// <summary>Gets or sets the given (first) name.</summary>
	public string? GivenName { get; set; }

	/// <summary>Gets or sets the surname.</summary>
	public string? Surname { get; set; }

	/// <summary>Gets or sets the first e-mail address.</summary>
	public string? EmailAddress { get; set; }

	/// <summary>Gets or sets the company name.</summary>
	public string? CompanyName { get; set; }

	/// <summary>Gets or sets the mobile phone number.</summary>
	public string? MobilePhone { get; set; }

	/// <summary>Gets or sets the job title.</summary>
	public string? JobTitle { get; set; }
}
