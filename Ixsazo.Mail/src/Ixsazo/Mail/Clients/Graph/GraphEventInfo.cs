namespace Ixsazo.Mail.Clients.Graph;

/// <summary>Metadata of a calendar event.</summary>
public class GraphEventInfo
{
	/// <summary>Gets or sets the event id.</summary>
	public string Id { get; set; } = string.Empty;

	/// <summary>Gets or sets the subject.</summary>
	public string Subject { get; set; } = string.Empty;

	/// <summary>Gets or sets the start of the body as plain text.</summary>
	public string BodyPreview { get; set; } = string.Empty;

	/// <summary>Gets or sets the location's display name.</summary>
	public string? Location { get; set; }

	/// <summary>Gets or sets the start time.</summary>
	public DateTimeOffset? StartDateTime { get; set; }

	/// <summary>Gets or sets the end time.</summary>
	public DateTimeOffset? EndDateTime { get; set; }

	/// <summary>Gets or sets a value indicating whether the event lasts all day.</summary>
	public bool IsAllDay { get; set; }

	/// <summary>Gets or sets the link that opens the event in Outlook on the web.</summary>
	public string? WebLink { get; set; }
}
