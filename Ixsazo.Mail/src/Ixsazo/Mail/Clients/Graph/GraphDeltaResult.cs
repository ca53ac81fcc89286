namespace Ixsazo.Mail.Clients.Graph;

/// <summary>The changes of a mail folder since the last delta sync.</summary>
public class GraphDeltaResult
{
	/// <summary>Gets or sets the delta link to pass to the next sync; null when the service gave none.</summary>
	public string? DeltaToken { get; set; }

	/// <summary>Gets or sets the messages added or changed since the last sync.</summary>
	public List<GraphMessageInfo> NewOrUpdatedMessages { get; set; } = new();

	/// <summary>Gets the ids of the messages removed since the last sync.</summary>
	public List<string> DeletedMessageIds { get; } = new();
}
