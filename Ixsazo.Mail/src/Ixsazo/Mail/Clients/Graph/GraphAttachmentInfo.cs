namespace Ixsazo.Mail.Clients.Graph;

/// <summary>Metadata (and content, when the service returns it) of a message attachment.</summary>
public class GraphAttachmentInfo
{
	/// <summary>Gets or sets the attachment id.</summary>
	public string Id { get; set; } = string.Empty;

	/// <summary>Gets or sets the file name.</summary>
	public string Name { get; set; } = string.Empty;

	/// <summary>Gets or sets the MIME content type.</summary>
	public string ContentType { get; set; } = string.Empty;

	/// <summary>Gets or sets the size in bytes.</summary>
	public int Size { get; set; }

	/// <summary>Gets or sets a value indicating whether the attachment is inline.</summary>
	public bool IsInline { get; set; }

	/// <summary>Gets or sets the content id of an inline attachment.</summary>
	public string? ContentId { get; set; }

	/// <summary>Gets or sets the content, or null when the reply carried none.</summary>
	public byte[]? ContentBytes { get; set; }
}
