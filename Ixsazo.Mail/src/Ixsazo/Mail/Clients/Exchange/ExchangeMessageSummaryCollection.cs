using System.Collections.Generic;

namespace Ixsazo.Mail.Clients.Exchange;

/// <summary>
/// Represents a collection of Exchange message summaries.
/// </summary>
public class ExchangeMessageSummaryCollection : List<ExchangeMessageSummary>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ExchangeMessageSummaryCollection"/> class.
    /// </summary>
    public ExchangeMessageSummaryCollection()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ExchangeMessageSummaryCollection"/> class with the specified collection.
    /// </summary>
    /// <param name="collection">The collection of message summaries to copy.</param>
    public ExchangeMessageSummaryCollection(IEnumerable<ExchangeMessageSummary> collection) : base(collection)
    {
    }
}
