namespace Ixsazo.Mail.Clients.Graph;

/// <summary>OData query options for listing messages ($top, $skip, $filter, $search, $select, $orderby).</summary>
public class GraphQueryOptions
{
	/// <summary>Gets the options with nothing set, so no query string is sent.</summary>
	public static GraphQueryOptions Default => new GraphQueryOptions();

	/// <summary>Gets or sets the page size ($top).</summary>
	public int? Top { get; set; }

	/// <summary>Gets or sets the number of items to skip ($skip).</summary>
	public int? Skip { get; set; }

	/// <summary>Gets or sets the OData filter expression ($filter).</summary>
	public string? Filter { get; set; }

	/// <summary>Gets or sets the search text ($search).</summary>
	public string? Search { get; set; }

	/// <summary>Gets or sets the comma-separated property list ($select).</summary>
	public string? Select { get; set; }

	/// <summary>Gets or sets the sort expression ($orderby).</summary>
	public string? OrderBy { get; set; }
}
