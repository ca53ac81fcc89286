namespace Ixsazo.Mail.Clients.Graph;

/// <summary>Metadata of a task.</summary>
public class GraphTaskInfo
{
	/// <summary>Gets or sets the task id.</summary>
	public string Id { get; set; } = string.Empty;

	/// <summary>Gets or sets the title (the task's subject).</summary>
	public string Title { get; set; } = string.Empty;

	/// <summary>Gets or sets the status, for example "notStarted" or "completed".</summary>
	public string? Status { get; set; }

	/// <summary>Gets or sets the importance: "low", "normal" or "high".</summary>
	public string? Importance { get; set; }

	/// <summary>Gets or sets the due date.</summary>
	public DateTimeOffset? DueDateTime { get; set; }
}
