using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Google
{
    /// <summary>
    /// Represents Gmail search options
    /// </summary>
    public class GmailSearchOptions
    {
        private string? query;
        private readonly List<string> labelIds = [];
        /// <summary>
        /// Defaults to 50; zero or a negative value leaves maxResults out of the query entirely.
        /// </summary>
        private int maxResults = 50;
        private string? pageToken;
        private bool includeSpamTrash = false;

        /// <summary>
        /// Gets or sets the search query
        /// </summary>
        public string? Query
        {
            get => query;
            set => query = value;
        }

        /// <summary>
        /// Gets the list of label IDs to filter by
        /// </summary>
        public List<string> LabelIds => labelIds;

        /// <summary>
        /// Gets or sets the maximum number of results to return
        /// </summary>
        public int MaxResults
        {
            get => maxResults;
            set => maxResults = value;
        }

        /// <summary>
        /// Gets or sets the page token for pagination
        /// </summary>
        public string? PageToken
        {
            get => pageToken;
            set => pageToken = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to include spam and trash messages
        /// </summary>
        public bool IncludeSpamTrash
        {
            get => includeSpamTrash;
            set => includeSpamTrash = value;
        }

        /// <summary>
        /// Converts the search options to a query string
        /// </summary>
        /// <returns>Query string for the API request</returns>
        public string ToQueryString()
        {
            // Parameters are joined in the order added: maxResults, q, pageToken,
            // includeSpamTrash, then each labelId.
            List<string> parameters = [];

            if (maxResults > 0)
                parameters.Add($"maxResults={maxResults}");

            // Null, empty and whitespace-only queries are skipped, so a blank Query never sends an
            // empty q parameter.
            if (!string.IsNullOrWhiteSpace(Query))
                parameters.Add("q=" + Uri.EscapeDataString(Query));

            if (!string.IsNullOrWhiteSpace(PageToken))
                parameters.Add("pageToken=" + Uri.EscapeDataString(PageToken));

            if (IncludeSpamTrash)
                parameters.Add("includeSpamTrash=true");

            // Each label becomes its own repeated labelIds parameter; blank entries are dropped
            // and duplicates are kept.
            foreach (string labelId in LabelIds)
            {
                if (!string.IsNullOrWhiteSpace(labelId))
                    parameters.Add("labelIds=" + Uri.EscapeDataString(labelId));
            }

            // Returns the leading '?' itself, or an empty string when nothing was added. Example:
            // MaxResults 10 and Query "a b" give "?maxResults=10&q=a%20b".
            return parameters.Count > 0 ? "?" + string.Join("&", parameters) : string.Empty;
        }
    }
}
