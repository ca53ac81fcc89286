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

	/// <summary>
	/// Builds the query string ("?$top=...&amp;$filter=..."), or an empty string when nothing is set.
	/// $top is capped at 1000 and text values are escaped, as in <see cref="Office365Client.ListMessagesAsync(string, GraphQueryOptions, System.Threading.CancellationToken)"/>.
	/// </summary>
	/// <returns>The query string.</returns>
	public string ToQueryString()
	{
		var queryParams = new List<string>();
		if (Top.HasValue)
			queryParams.Add("$top=" + Math.Min(Top.Value, 1000));
		if (Skip.HasValue)
			queryParams.Add("$skip=" + Skip.Value);
		if (Filter != null)
			queryParams.Add("$filter=" + Uri.EscapeDataString(Filter));
		if (Search != null)
			queryParams.Add("$search=" + Uri.EscapeDataString("\"" + Search + "\""));
		if (Select != null)
			queryParams.Add("$select=" + Uri.EscapeDataString(Select));
		if (OrderBy != null)
			queryParams.Add("$orderby=" + Uri.EscapeDataString(OrderBy));
		return queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : string.Empty;
	}
}
