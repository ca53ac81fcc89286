/*
 * Wraps the Microsoft Graph REST interface for one mailbox: mail folders, messages, attachments,
 * contacts, calendar events, Outlook tasks and incremental folder sync. Most operations come as a
 * pair, a blocking method that waits on an async one. The async method builds a URL from
 * BaseUserPath, serializes a JSON body from a dictionary or anonymous object, sends it through the
 * class's shared GET/POST/PATCH/DELETE helpers and turns the reply's JsonElement into a small info
 * object through the Parse helpers. List calls keep following @odata.nextLink until the server
 * stops returning one. An instance holds an HttpClient, a token provider, an endpoint and a target
 * user; ForUser makes a sibling client that reuses the first three.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;
namespace Ixsazo.Mail.Clients.Graph
{
    public partial class Office365Client : IOffice365Client, IDisposable
    {
        /// <summary>
        /// Every request goes through this one instance, including the raw PUTs that upload
        /// attachment chunks, and a clone made by ForUser gets the very same object.
        /// </summary>
        private readonly HttpClient httpClient;
        /// <summary>
        /// True only when the constructor created the HttpClient itself. A client passed in,
        /// including the one ForUser hands to its clone, leaves this false.
        /// </summary>
        private readonly bool ownsHttpClient;
        /// <summary>
        /// Exposed as TokenProvider and passed unchanged to each clone that ForUser creates, so all
        /// clients for different users draw on one token source.
        /// </summary>
        private readonly ITokenProvider authTokenProvider;
        /// <summary>
        /// Holds the Graph root with any trailing '/' removed, so that appending "/me" or
        /// "/users/..." yields exactly one slash between the parts.
        /// </summary>
        private readonly string baseEndpoint;
        public string Endpoint => baseEndpoint;
        public ITokenProvider TokenProvider => authTokenProvider;
        /// <summary>
        /// Mailbox selector. The literal "me" makes BaseUserPath address the signed-in account; any
        /// other value is treated as a user id or principal name.
        /// </summary>
        private string selectedUserId = "me";
        public string TargetUserId
        {
            get => selectedUserId;
            // Null, empty or whitespace-only input falls back to "me", so the field is never empty
            // and BaseUserPath always ends in a usable segment.
            set => selectedUserId = string.IsNullOrWhiteSpace(value) ? "me" : value;
        }
        /// <summary>
        /// Prefix for every URL this class builds. It is computed on each read, so a change to
        /// TargetUserId takes effect on the next request.
        /// </summary>
        public string BaseUserPath
        {
            get
            {
                // Only the exact lower-case "me" takes the short path. Any other id is escaped as
                // a data string, so "a b" becomes "/users/a%20b".
                if (TargetUserId == "me")
                    return baseEndpoint + "/me";
                else
                    return baseEndpoint + "/users/" + Uri.EscapeDataString(TargetUserId);
            }
        }
        /// <summary>
        /// Returns a new client and leaves this one untouched, so the original keeps its own target
        /// user. The clone shares the provider, the endpoint and the HttpClient. Because the
        /// HttpClient is passed in, the clone does not own it.
        /// </summary>
        public IOffice365Client ForUser(string userPrincipalName)
        {
            var clone = new Office365Client(authTokenProvider, baseEndpoint, httpClient);
            // Goes through the property setter, so a null or blank name makes the clone target
            // "me".
            clone.TargetUserId = userPrincipalName;
            return clone;
        }
        public Office365Client(ITokenProvider tokenProvider, string endpoint = "https://graph.microsoft.com/v1.0",
            HttpClient httpClient = null)
        {
            // Failing here means no request can ever be built without a token source.
            authTokenProvider = tokenProvider ?? throw new ArgumentNullException("tokenProvider");
            // A null endpoint selects the default v1.0 root. A given endpoint only loses its
            // trailing '/' characters, so ".../v1.0//" becomes ".../v1.0".
            baseEndpoint = endpoint?.TrimEnd('/') ?? "https://graph.microsoft.com/v1.0";
            // The ownership flag follows where the client came from: a caller's HttpClient is
            // marked as not owned, one created here is marked as owned.
            if (httpClient != null)
            {
                this.httpClient = httpClient;
                ownsHttpClient = false;
            }
            else
            {
                this.httpClient = new HttpClient();
                ownsHttpClient = true;
            }
        }
        /// <summary>
        /// Builds a client on the default endpoint with a new HttpClient around the given provider;
        /// only tokenProvider reaches the constructor.
        /// </summary>
        public static IOffice365Client GetClient(
            ITokenProvider tokenProvider,
            string tenantId = null)
        {
            return new Office365Client(tokenProvider);
        }
        /// <summary>
        /// Wraps a fixed bearer token in a StaticTokenProvider and builds a client on the default
        /// endpoint.
        /// </summary>
        public static IOffice365Client GetClient(string bearerToken)
        {
            return new Office365Client(new StaticTokenProvider(bearerToken));
        }
        /// <summary>
        /// The four strings go to OAuthTokenProvider as they are. Unless a scope is given, it is
        /// the Graph ".default" scope.
        /// </summary>
        public static IOffice365Client GetClient(
            string tenantId,
            string clientId,
            string clientSecret,
            string scope = "https://graph.microsoft.com/.default")
        {
            return new Office365Client(
                new OAuthTokenProvider(tenantId, clientId, clientSecret, scope));
        }
        /// <summary>
        /// Blocks until the async version finishes. GetAwaiter().GetResult() rethrows the original
        /// exception rather than an AggregateException, and every synchronous method below follows
        /// the same pattern.
        /// </summary>
        public List<GraphFolderInfo> ListFolders(string parentFolderId = null)
        {
            return ListFoldersAsync(parentFolderId).GetAwaiter().GetResult();
        }
        /// <summary>
        /// A null parent lists the mailbox's top-level folders; otherwise it lists the child
        /// folders of that folder. Each page asks for 100 folders, with only id and displayName,
        /// and every page is gathered.
        /// </summary>
        public async Task<List<GraphFolderInfo>> ListFoldersAsync(string parentFolderId = null,
            CancellationToken token = default)
        {
            string url;
            if (parentFolderId == null)
                url = BaseUserPath + "/mailFolders?$top=100&$select=id,displayName";
            else
                url = BaseUserPath + "/mailFolders/" + Uri.EscapeDataString(parentFolderId) +
                      "/childFolders?$top=100&$select=id,displayName";
            var result = new List<GraphFolderInfo>();
            // The loop ends when a page has no @odata.nextLink. That link is a complete URL and is
            // used as it stands, without BaseUserPath or escaping.
            while (url != null)
            {
                // The JsonDocument is disposed at the end of each pass, so only one page of JSON
                // is held at a time. The strings are copied out before that happens.
                using var doc = await GetJsonAsync(url, token).ConfigureAwait(false);
                var root = doc.RootElement;
                // A page without a "value" array adds nothing, but its nextLink is still followed.
                if (root.TryGetProperty("value", out var valArr))
                    foreach (var item in valArr.EnumerateArray())
                    {
                        // A missing id or displayName yields null instead of an exception, so
                        // callers must allow null fields.
                        result.Add(new GraphFolderInfo
                        {
                            Id = item.TryGetProperty("id", out var id) ? id.GetString() : null,
                            DisplayName =
                                item.TryGetProperty("displayName", out var dn) ? dn.GetString() : null
                        });
                    }

                url = root.TryGetProperty("@odata.nextLink", out var next) ? next.GetString() : null;
            }

            return result;
        }
        public GraphFolderInfo GetFolder(string folderId)
        {
            return GetFolderAsync(folderId).GetAwaiter().GetResult();
        }
        /// <summary>
        /// A single GET, with $select trimming the reply to the two fields read here. The fields
        /// come from the root object itself, not from a "value" array.
        /// </summary>
        public async Task<GraphFolderInfo> GetFolderAsync(string folderId, CancellationToken token = default)
        {
            string url = BaseUserPath + "/mailFolders/" + Uri.EscapeDataString(folderId) +
                         "?$select=id,displayName";
            using var doc = await GetJsonAsync(url, token).ConfigureAwait(false);
            var root = doc.RootElement;
            return new GraphFolderInfo
            {
                Id = root.TryGetProperty("id", out var id) ? id.GetString() : null,
                DisplayName = root.TryGetProperty("displayName", out var dn) ? dn.GetString() : null
            };
        }
        public GraphFolderInfo CreateFolder(string folderName, string parentFolderId = null)
        {
            return CreateFolderAsync(folderName, parentFolderId).GetAwaiter().GetResult();
        }
        public async Task<GraphFolderInfo> CreateFolderAsync(string folderName, string parentFolderId = null,
            CancellationToken token = default)
        {
            // A null parent posts to the top-level folder collection, otherwise to that folder's
            // childFolders. In both cases $select trims the created folder returned in the reply.
            string url = (parentFolderId == null
                             ? BaseUserPath + "/mailFolders"
                             : BaseUserPath + "/mailFolders/" + Uri.EscapeDataString(parentFolderId) +
                               "/childFolders") +
                         "?$select=id,displayName";
            // Serializing an anonymous type keeps the property name exactly "displayName", so the
            // body is {"displayName": name}.
            string json = JsonSerializer.Serialize(new { displayName = folderName });
            using var doc = await PostJsonAsync(url, json, token).ConfigureAwait(false);
            var root = doc.RootElement;
            return new GraphFolderInfo
            {
                Id = root.TryGetProperty("id", out var id) ? id.GetString() : null,
                DisplayName = root.TryGetProperty("displayName", out var dn) ? dn.GetString() : null
            };
        }
        public GraphFolderInfo UpdateFolder(string folderId, string newDisplayName)
        {
            return UpdateFolderAsync(folderId, newDisplayName).GetAwaiter().GetResult();
        }
        /// <summary>
        /// A PATCH that changes only displayName; the result is read from the server's reply, not
        /// echoed from the arguments.
        /// </summary>
        public async Task<GraphFolderInfo> UpdateFolderAsync(string folderId, string newDisplayName,
            CancellationToken token = default)
        {
            string url = BaseUserPath + "/mailFolders/" + Uri.EscapeDataString(folderId) +
                         "?$select=id,displayName";
            string json = JsonSerializer.Serialize(new { displayName = newDisplayName });
            using var doc = await PatchJsonAsync(url, json, token).ConfigureAwait(false);
            var root = doc.RootElement;
            return new GraphFolderInfo
            {
                Id = root.TryGetProperty("id", out var id) ? id.GetString() : null,
                DisplayName = root.TryGetProperty("displayName", out var dn) ? dn.GetString() : null
            };
        }
        public GraphFolderInfo MoveFolder(string folderId, string destinationFolderId)
        {
            return MoveFolderAsync(folderId, destinationFolderId).GetAwaiter().GetResult();
        }
        /// <summary>
        /// POSTs {"destinationId": ...} to the folder's move action. The returned info is taken
        /// from the reply and describes the folder after the move.
        /// </summary>
        public async Task<GraphFolderInfo> MoveFolderAsync(string folderId, string destinationFolderId,
            CancellationToken token = default)
        {
            string url = BaseUserPath + "/mailFolders/" + Uri.EscapeDataString(folderId) + "/move";
            string json = JsonSerializer.Serialize(new { destinationId = destinationFolderId });
            using var doc = await PostJsonAsync(url, json, token).ConfigureAwait(false);
            var root = doc.RootElement;
            return new GraphFolderInfo
            {
                Id = root.TryGetProperty("id", out var id) ? id.GetString() : null,
                DisplayName = root.TryGetProperty("displayName", out var dn) ? dn.GetString() : null
            };
        }
        public GraphFolderInfo CopyFolder(string folderId, string destinationFolderId)
        {
            return CopyFolderAsync(folderId, destinationFolderId).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Same body as MoveFolderAsync, sent to the copy action. The returned info describes the
        /// copy given in the reply, not the source folder.
        /// </summary>
        public async Task<GraphFolderInfo> CopyFolderAsync(string folderId, string destinationFolderId,
            CancellationToken token = default)
        {
            string url = BaseUserPath + "/mailFolders/" + Uri.EscapeDataString(folderId) + "/copy";
            string json = JsonSerializer.Serialize(new { destinationId = destinationFolderId });
            using var doc = await PostJsonAsync(url, json, token).ConfigureAwait(false);
            var root = doc.RootElement;
            return new GraphFolderInfo
            {
                Id = root.TryGetProperty("id", out var id) ? id.GetString() : null,
                DisplayName = root.TryGetProperty("displayName", out var dn) ? dn.GetString() : null
            };
        }
        public void DeleteFolder(string folderId)
        {
            DeleteFolderAsync(folderId).GetAwaiter().GetResult();
        }
        /// <summary>
        /// A DELETE on the folder URL. Nothing is parsed, and any failure handling is left to
        /// DeleteAsync.
        /// </summary>
        public async Task DeleteFolderAsync(string folderId, CancellationToken token = default)
        {
            string url = BaseUserPath + "/mailFolders/" + Uri.EscapeDataString(folderId);
            await DeleteAsync(url, token).ConfigureAwait(false);
        }
        /// <summary>
        /// The int overload sets only Top. Every other option stays null, so no other query
        /// parameter is sent.
        /// </summary>
        public List<GraphMessageInfo> ListMessages(string folderId, int top = 50)
        {
            return ListMessagesAsync(folderId, new GraphQueryOptions { Top = top })
                .GetAwaiter().GetResult();
        }
        public List<GraphMessageInfo> ListMessages(string folderId, GraphQueryOptions options)
        {
            return ListMessagesAsync(folderId, options).GetAwaiter().GetResult();
        }
        public Task<List<GraphMessageInfo>> ListMessagesAsync(string folderId, int top = 50,
            CancellationToken token = default)
        {
            return ListMessagesAsync(folderId, new GraphQueryOptions { Top = top }, token);
        }
        /// <summary>
        /// Builds an OData query string from whichever options are set, then gathers every page of
        /// the folder's messages through ParseMessageInfo.
        /// </summary>
        public async Task<List<GraphMessageInfo>> ListMessagesAsync(string folderId,
            GraphQueryOptions options, CancellationToken token = default)
        {
            // A null options object is replaced by GraphQueryOptions.Default, and the query then
            // uses whatever that object holds.
            options ??= GraphQueryOptions.Default;
            var queryParams = new List<string>();
            // Top is capped per request, so 5000 sends $top=1000 while 20 sends $top=20. Skip is
            // passed on unchanged.
            if (options.Top.HasValue)
                queryParams.Add("$top=" + Math.Min(options.Top.Value, 1000));
            if (options.Skip.HasValue)
                queryParams.Add("$skip=" + options.Skip.Value);
            if (options.Filter != null)
                queryParams.Add("$filter=" + Uri.EscapeDataString(options.Filter));
            // The search text is wrapped in double quotes before escaping. For example, hello
            // world becomes $search=%22hello%20world%22 and goes out as one quoted string.
            if (options.Search != null)
                queryParams.Add("$search=" + Uri.EscapeDataString("\"" + options.Search + "\""));
            if (options.Select != null)
                queryParams.Add("$select=" + Uri.EscapeDataString(options.Select));
            if (options.OrderBy != null)
                queryParams.Add("$orderby=" + Uri.EscapeDataString(options.OrderBy));
            // When no option is set, the URL carries no '?' at all.
            string qs = queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "";
            string url = BaseUserPath + "/mailFolders/" + Uri.EscapeDataString(folderId) +
                         "/messages" + qs;
            var result = new List<GraphMessageInfo>();
            // Since every nextLink is followed, Top sets the size of each page, not the number of
            // messages finally returned.
            while (url != null)
            {
                using var doc = await GetJsonAsync(url, token).ConfigureAwait(false);
                var root = doc.RootElement;
                if (root.TryGetProperty("value", out var arr))
                    foreach (var item in arr.EnumerateArray())
                        result.Add(ParseMessageInfo(item));
                url = root.TryGetProperty("@odata.nextLink", out var next) ? next.GetString() : null;
            }

            return result;
        }
        public MailMessage FetchMessage(string messageId)
        {
            return FetchMessageAsync(messageId).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Resolves the special ids to a real message id first, then fetches that message with its
        /// attachments in a single request.
        /// </summary>
        public async Task<MailMessage> FetchMessageAsync(string messageId,
            CancellationToken token = default)
        {
            string url;
            // null, empty, "latest" and "inbox/latest" all mean the newest message in the inbox
            // rather than a message id.
            if (string.IsNullOrEmpty(messageId) || messageId == "latest" ||
                messageId == "inbox/latest")
            {
                // Only top-level folders are searched. The inbox is matched by display name,
                // ignoring case, and by its well-known name if no display name matches (a
                // mailbox in another language).
                var folders = await ListFoldersAsync(null, token).ConfigureAwait(false);
                GraphFolderInfo inbox = null;
                foreach (var f in folders)
                    if (f.DisplayName != null && f.DisplayName.Equals("Inbox", StringComparison.OrdinalIgnoreCase))
                    {
                        inbox = f;
                        break;
                    }

                // The fallback id applies only if at least one top-level folder came back. An
                // empty folder list leaves inbox null and leads to the exception below.
                if (inbox == null)
                    inbox = folders.Count > 0 ? new GraphFolderInfo { Id = KnownFolders.Inbox } : null;
                if (inbox == null)
                    throw new InvalidOperationException("No folders found");
                // Ordered newest first and limited to one item, so the first element of "value" is
                // the most recently received message.
                url = BaseUserPath + "/mailFolders/" + Uri.EscapeDataString(inbox.Id) +
                      "/messages?$top=1&$orderby=receivedDateTime desc";
                using var doc2 = await GetJsonAsync(url, token).ConfigureAwait(false);
                string actualMsgId = null;
                if (doc2.RootElement.TryGetProperty("value", out var arr))
                    foreach (var item in arr.EnumerateArray())
                    {
                        // Only the first element is examined. The break ends the loop even when
                        // that element has no id, and the method then throws "No messages found".
                        if (item.TryGetProperty("id", out var id))
                            actualMsgId = id.GetString();
                        break;
                    }

                if (actualMsgId == null)
                    throw new InvalidOperationException("No messages found");
                // Recursing with the real id takes the normal path below, so the latest message is
                // parsed exactly like one fetched by id.
                return await FetchMessageAsync(actualMsgId, token).ConfigureAwait(false);
            }

            // $expand=attachments returns the attachments in the same reply, so ParseMessage can
            // build the whole message from one GET.
            url = BaseUserPath + "/messages/" + Uri.EscapeDataString(messageId) +
                  "?$expand=attachments";
            using var doc = await GetJsonAsync(url, token).ConfigureAwait(false);
            return ParseMessage(doc.RootElement);
        }
        public OutlookMessage FetchMapiMessage(string messageId)
        {
            return FetchMapiMessageAsync(messageId).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Sends the same request as the normal path of FetchMessageAsync but parses into an
        /// OutlookMessage. It has no "latest" shortcut, so messageId must be a real id.
        /// </summary>
        public async Task<OutlookMessage> FetchMapiMessageAsync(string messageId,
            CancellationToken token = default)
        {
            string url = BaseUserPath + "/messages/" + Uri.EscapeDataString(messageId) +
                         "?$expand=attachments";
            using var doc = await GetJsonAsync(url, token).ConfigureAwait(false);
            return ParseMapiMessage(doc.RootElement);
        }
        public GraphMessageInfo CreateMessage(string folderId, MailMessage message)
        {
            return CreateMessageAsync(folderId, message).GetAwaiter().GetResult();
        }
        /// <summary>
        /// POSTs the message, converted by BuildMessageBody, to the folder's messages collection.
        /// The reply, parsed by ParseMessageInfo, describes the stored item.
        /// </summary>
        public async Task<GraphMessageInfo> CreateMessageAsync(string folderId, MailMessage message,
            CancellationToken token = default)
        {
            if (message == null)
                throw new ArgumentNullException("message");
            string url = BaseUserPath + "/mailFolders/" + Uri.EscapeDataString(folderId) + "/messages";
            string json = JsonSerializer.Serialize(BuildMessageBody(message));
            using var doc = await PostJsonAsync(url, json, token).ConfigureAwait(false);
            return ParseMessageInfo(doc.RootElement);
        }
        public GraphMessageInfo CreateMessage(string folderId, OutlookMessage message)
        {
            return CreateMessageAsync(folderId, message).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Same flow as the MailMessage overload, with the body built by BuildMapiMessageBody
        /// instead.
        /// </summary>
        public async Task<GraphMessageInfo> CreateMessageAsync(string folderId, OutlookMessage message,
            CancellationToken token = default)
        {
            if (message == null)
                throw new ArgumentNullException("message");
            string url = BaseUserPath + "/mailFolders/" + Uri.EscapeDataString(folderId) + "/messages";
            string json = JsonSerializer.Serialize(BuildMapiMessageBody(message));
            using var doc = await PostJsonAsync(url, json, token).ConfigureAwait(false);
            return ParseMessageInfo(doc.RootElement);
        }
        public GraphMessageInfo UpdateMessage(string messageId, string subject = null, string bodyHtml = null,
            bool? isRead = null)
        {
            return UpdateMessageAsync(messageId, subject, bodyHtml, isRead).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Only fields given as non-null go into the PATCH, so fields left out keep their current
        /// values on the server. With all three null, the body is {}.
        /// </summary>
        public async Task<GraphMessageInfo> UpdateMessageAsync(string messageId, string subject = null,
            string bodyHtml = null, bool? isRead = null, CancellationToken token = default)
        {
            if (string.IsNullOrEmpty(messageId))
                throw new ArgumentNullException("messageId");

            var body = new Dictionary<string, object>();
            if (subject != null)
                body["subject"] = subject;
            // The new body is always sent as HTML. Plain text has to be passed as HTML to use this
            // method.
            if (bodyHtml != null)
                body["body"] = new Dictionary<string, string>
                {
                    ["contentType"] = "html",
                    ["content"] = bodyHtml
                };
            if (isRead.HasValue)
                body["isRead"] = isRead.Value;

            string url = BaseUserPath + "/messages/" + Uri.EscapeDataString(messageId);
            // PatchAsync returns raw text, which is parsed here so ParseMessageInfo can read the
            // updated message.
            string response = await PatchAsync(url, JsonSerializer.Serialize(body), token)
                .ConfigureAwait(false);
            return ParseMessageInfo(JsonDocument.Parse(response).RootElement);
        }
        public GraphMessageInfo MoveMessage(string messageId, string destinationFolderId)
        {
            return MoveMessageAsync(messageId, destinationFolderId).GetAwaiter().GetResult();
        }
        public async Task<GraphMessageInfo> MoveMessageAsync(string messageId, string destinationFolderId,
            CancellationToken token = default)
        {
            // POSTs {"destinationId": ...} to the message's move action. The returned info comes
            // from the reply and describes the message at its destination.
            string url = BaseUserPath + "/messages/" + Uri.EscapeDataString(messageId) + "/move";
            string json = JsonSerializer.Serialize(new { destinationId = destinationFolderId });
            using var doc = await PostJsonAsync(url, json, token).ConfigureAwait(false);
            return ParseMessageInfo(doc.RootElement);
        }
        public GraphMessageInfo CopyMessage(string messageId, string destinationFolderId)
        {
            return CopyMessageAsync(messageId, destinationFolderId).GetAwaiter().GetResult();
        }
        public async Task<GraphMessageInfo> CopyMessageAsync(string messageId, string destinationFolderId,
            CancellationToken token = default)
        {
            // Same body as MoveMessageAsync, sent to the copy action. The returned info describes
            // the new copy, not the source.
            string url = BaseUserPath + "/messages/" + Uri.EscapeDataString(messageId) + "/copy";
            string json = JsonSerializer.Serialize(new { destinationId = destinationFolderId });
            using var doc = await PostJsonAsync(url, json, token).ConfigureAwait(false);
            return ParseMessageInfo(doc.RootElement);
        }
        public void SetRead(string messageId, bool isRead = true)
        {
            SetReadAsync(messageId, isRead).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Sends a PATCH whose entire body is {"isRead":true} or {"isRead":false}, and throws away
        /// the reply text.
        /// </summary>
        public async Task SetReadAsync(string messageId, bool isRead = true, CancellationToken token = default)
        {
            var body = new Dictionary<string, object>
            {
                ["isRead"] = isRead
            };
            var json = JsonSerializer.Serialize(body);
            string url = BaseUserPath + "/messages/" + Uri.EscapeDataString(messageId);
            await PatchAsync(url, json, token).ConfigureAwait(false);
        }
        public void DeleteMessage(string messageId)
        {
            DeleteMessageAsync(messageId).GetAwaiter().GetResult();
        }
        public async Task DeleteMessageAsync(string messageId, CancellationToken token = default)
        {
            string url = BaseUserPath + "/messages/" + Uri.EscapeDataString(messageId);
            await DeleteAsync(url, token).ConfigureAwait(false);
        }
        public void SendMail(MailMessage message, bool saveToSentItems = true)
        {
            SendMailAsync(message, saveToSentItems).GetAwaiter().GetResult();
        }
        /// <summary>
        /// POSTs to sendMail with the converted message under "message" and the saveToSentItems
        /// flag beside it. Nothing comes back for the caller to parse.
        /// </summary>
        public async Task SendMailAsync(MailMessage message, bool saveToSentItems = true,
            CancellationToken token = default)
        {
            if (message == null)
                throw new ArgumentNullException("message");
            var body = new Dictionary<string, object>
            {
                ["message"] = BuildMessageBody(message),
                ["saveToSentItems"] = saveToSentItems
            };

            string url = BaseUserPath + "/sendMail";
            await PostAsync(url, JsonSerializer.Serialize(body), token).ConfigureAwait(false);
        }
        public void SendMail(OutlookMessage message, bool saveToSentItems = true)
        {
            SendMailAsync(message, saveToSentItems).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Same as the MailMessage overload, but the message body is built by BuildMapiMessageBody.
        /// </summary>
        public async Task SendMailAsync(OutlookMessage message, bool saveToSentItems = true,
            CancellationToken token = default)
        {
            if (message == null)
                throw new ArgumentNullException("message");
            var body = new Dictionary<string, object>
            {
                ["message"] = BuildMapiMessageBody(message),
                ["saveToSentItems"] = saveToSentItems
            };
            string url = BaseUserPath + "/sendMail";
            await PostAsync(url, JsonSerializer.Serialize(body), token).ConfigureAwait(false);
        }
        public void SendDraft(string draftMessageId)
        {
            SendDraftAsync(draftMessageId).GetAwaiter().GetResult();
        }
        /// <summary>
        /// POSTs an empty body to the draft's send action. The draft is identified only by its id,
        /// so it must already exist.
        /// </summary>
        public async Task SendDraftAsync(string draftMessageId, CancellationToken token = default)
        {
            string url = BaseUserPath + "/messages/" + Uri.EscapeDataString(draftMessageId) + "/send";
            await PostAsync(url, "", token).ConfigureAwait(false);
        }
        public List<GraphAttachmentInfo> ListAttachments(string messageId)
        {
            return ListAttachmentsAsync(messageId).GetAwaiter().GetResult();
        }
        /// <summary>
        /// A single GET with no paging loop, unlike the list methods above, so only the attachments
        /// in the first reply are returned.
        /// </summary>
        public async Task<List<GraphAttachmentInfo>> ListAttachmentsAsync(string messageId,
            CancellationToken token = default)
        {
            string url = BaseUserPath + "/messages/" + Uri.EscapeDataString(messageId) + "/attachments";
            using var doc = await GetJsonAsync(url, token).ConfigureAwait(false);
            var result = new List<GraphAttachmentInfo>();
            var root = doc.RootElement;
            if (root.TryGetProperty("value", out var arr))
                foreach (var item in arr.EnumerateArray())
                    result.Add(ParseAttachmentInfo(item));
            return result;
        }
        public GraphAttachmentInfo AddAttachment(string messageId, string fileName, byte[] content,
            string contentType = "application/octet-stream", bool isInline = false, string contentId = null)
        {
            return AddAttachmentAsync(messageId, fileName, content, contentType, isInline, contentId)
                .GetAwaiter().GetResult();
        }
        /// <summary>
        /// Creates a file attachment in one POST, with the content base64-encoded in the JSON body.
        /// </summary>
        public async Task<GraphAttachmentInfo> AddAttachmentAsync(string messageId, string fileName,
            byte[] content, string contentType = "application/octet-stream", bool isInline = false,
            string contentId = null, CancellationToken token = default)
        {
            if (string.IsNullOrEmpty(messageId))
                throw new ArgumentNullException("messageId");
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("fileName");

            // A null content array is sent as an empty string, so a zero-byte attachment is
            // created rather than an exception thrown.
            var body = new Dictionary<string, object>
            {
                ["@odata.type"] = "#microsoft.graph.fileAttachment",
                ["name"] = fileName,
                ["contentType"] = contentType,
                ["contentBytes"] = Convert.ToBase64String(content ?? Array.Empty<byte>())
            };
            // Passing a contentId makes the attachment inline even when isInline is false. An
            // inline attachment with no id gets a new GUID in "N" form: 32 hex digits with no
            // hyphens.
            if (isInline || !string.IsNullOrEmpty(contentId))
            {
                body["isInline"] = true;
                body["contentId"] =
                    string.IsNullOrEmpty(contentId) ? Guid.NewGuid().ToString("N") : contentId;
            }

            string url = BaseUserPath + "/messages/" + Uri.EscapeDataString(messageId) + "/attachments";
            string json = JsonSerializer.Serialize(body);
            using var doc = await PostJsonAsync(url, json, token).ConfigureAwait(false);
            return ParseAttachmentInfo(doc.RootElement);
        }
        public void DeleteAttachment(string messageId, string attachmentId)
        {
            DeleteAttachmentAsync(messageId, attachmentId).GetAwaiter().GetResult();
        }
        public async Task DeleteAttachmentAsync(string messageId, string attachmentId,
            CancellationToken token = default)
        {
            string url = BaseUserPath + "/messages/" + Uri.EscapeDataString(messageId) +
                         "/attachments/" + Uri.EscapeDataString(attachmentId);
            await DeleteAsync(url, token).ConfigureAwait(false);
        }
        /// <summary>
        /// Small files go to AddAttachmentAsync. Larger ones open an upload session and PUT the
        /// file in ranges, and the result is built from the reply to the last range.
        /// </summary>
        public async Task<GraphAttachmentInfo> UploadLargeAttachmentAsync(string messageId, string fileName,
            Stream fileStream, string contentType = "application/octet-stream",
            Action<long, long> progress = null, CancellationToken token = default)
        {
            if (string.IsNullOrEmpty(messageId))
                throw new ArgumentNullException("messageId");
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentNullException("fileName");
            if (fileStream == null)
                throw new ArgumentNullException("fileStream");
            // The single-upload limit is 3 MiB, or 3,145,728 bytes; each chunk is 5 MiB, or
            // 5,242,880 bytes.
            const long singleUploadLimit = 3L * 1024 * 1024;
            const int chunkSize = 5 * 1024 * 1024;
            // Stream.Length works only on streams that support seeking. The full length is
            // declared as the attachment size.
            long fileSize = fileStream.Length;
            // Files at or below the limit go in one POST as non-inline attachments with no
            // contentId.
            if (fileSize <= singleUploadLimit)
            {
                byte[] content = new byte[fileSize];
                int position = 0;
                // Read may return fewer bytes than asked for, so the loop repeats until the buffer
                // is full or Read returns 0.
                while (position < fileSize)
                {
                    int read = fileStream.Read(content, position, (int)(fileSize - position));
                    if (read <= 0)
                        break;
                    position += read;
                }

                return await AddAttachmentAsync(messageId, fileName, content, contentType, false, null,
                    token).ConfigureAwait(false);
            }

            // Declares the attachment's name, size and type before any data is sent. The same
            // dictionary is reused later if the final reply has no body.
            var sessionBody = new Dictionary<string, object>
            {
                ["AttachmentItem"] = new Dictionary<string, object>
                {
                    ["attachmentType"] = "file",
                    ["name"] = fileName,
                    ["size"] = fileSize,
                    ["contentType"] = contentType,
                    ["isInline"] = false
                }
            };
            string sessionUrl = BaseUserPath + "/messages/" + Uri.EscapeDataString(messageId) +
                                "/attachments/createUploadSession";
            string sessionJson = JsonSerializer.Serialize(sessionBody);
            using var sessionDoc = await PostJsonAsync(sessionUrl, sessionJson, token)
                .ConfigureAwait(false);
            // The session's uploadUrl is an absolute address, and every chunk is PUT to it.
            string uploadUrl =
                sessionDoc.RootElement.TryGetProperty("uploadUrl", out var u) ? u.GetString() : null;
            if (uploadUrl == null)
                throw new InvalidOperationException("createUploadSession returned no uploadUrl.");
            byte[] buffer = new byte[chunkSize];
            long offset = 0;
            JsonDocument lastResponse = null;
            // For a 12 MiB file of 12,582,912 bytes there are three PUTs: bytes 0-5242879, then
            // 5242880-10485759, then 10485760-12582911, each followed by /12582912.
            while (offset < fileSize)
            {
                int toRead = (int)Math.Min(chunkSize, fileSize - offset);
                int totalRead = 0;
                // The buffer is refilled from index 0 on each pass, so it only ever holds the
                // current chunk.
                while (totalRead < toRead)
                {
                    int r = fileStream.Read(buffer, totalRead, toRead - totalRead);
                    if (r <= 0)
                        break;
                    totalRead += r;
                }

                // A stream that runs out before fileSize bytes gives a zero read and stops the
                // upload with an exception.
                if (totalRead <= 0)
                    throw new InvalidOperationException("Unexpected end of stream during upload.");
                // end is inclusive, as Content-Range requires: 5,242,880 bytes sent from offset 0
                // give end 5242879.
                long end = offset + totalRead - 1;
                // This PUT is sent straight through httpClient, not through the shared helpers.
                // Only content headers are set on it here.
                using var req = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
                req.Content = new ByteArrayContent(buffer, 0, totalRead);
                req.Content.Headers.Add("Content-Range", "bytes " + offset + "-" + end + "/" + fileSize);
                req.Content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                HttpResponseMessage resp;
                // With the default token, the overload without a token is called; otherwise the
                // given token can cancel the send.
                if (token == default)
                    resp = await httpClient.SendAsync(req).ConfigureAwait(false);
                else
                    resp = await httpClient.SendAsync(req, token).ConfigureAwait(false);
                using (resp)
                {
                    // The reply is read in full before its status is checked, so an error message
                    // can include the server's text.
                    string text = resp.Content != null
                        ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false)
                        : "";
                    // 202 Accepted means the chunk was taken and more are expected, so nothing is
                    // parsed for it.
                    if (resp.StatusCode == System.Net.HttpStatusCode.Accepted)
                    {
                    }
                    else if ((int)resp.StatusCode >= 400)
                    {
                        // A status of 400 or above stops the upload at this chunk; earlier chunks
                        // are not sent again.
                        throw new InvalidOperationException("Upload chunk failed: " + resp.StatusCode +
                                                            ". " + text);
                    }
                    else
                    {
                        // Any non-error status other than 202 is taken as the final chunk's reply.
                        // Its body describes the created attachment; an empty one (Graph answers
                        // 201 with only a Location header) leaves the announced item, with the id
                        // that ends the Location, e.g. .../Attachments('AAMk...').
                        if (string.IsNullOrEmpty(text))
                        {
                            // The cast matches the type used when sessionBody was built above.
                            var item = (Dictionary<string, object>)sessionBody["AttachmentItem"];
                            var location = resp.Headers.Location?.ToString() ?? "";
                            // Traced on "A('abc')": length 8, idStart 1, so Substring(3, 8 - 1 -
                            // 4) gives "abc". Without both "('" and a closing "')", no id is
                            // added.
                            int idStart = location.LastIndexOf("('", StringComparison.Ordinal);
                            if (idStart >= 0 && location.EndsWith("')", StringComparison.Ordinal))
                                item["id"] = location.Substring(idStart + 2, location.Length - idStart - 4);
                            // The announced item, with an id if one was found, is serialized so it
                            // can be parsed the same way as a normal reply body.
                            text = JsonSerializer.Serialize(item);
                        }
                        lastResponse = JsonDocument.Parse(text);
                    }
                }

                // offset moves on by the bytes actually sent. progress receives the bytes sent so
                // far and the total, for example (5242880, 12582912) after the first of three
                // chunks.
                offset += totalRead;
                progress?.Invoke(offset, fileSize);
            }

            // Reached when every reply was 202 Accepted, which leaves no body to build the result
            // from.
            if (lastResponse == null)
                throw new InvalidOperationException("Upload session completed without a final response body.");
            return ParseAttachmentInfo(lastResponse.RootElement);
        }
        public List<GraphContactInfo> ListContacts(int top = 50)
        {
            return ListContactsAsync(top).GetAwaiter().GetResult();
        }
        public async Task<List<GraphContactInfo>> ListContactsAsync(int top = 50,
            CancellationToken token = default)
        {
            // top only sets the page size. Every nextLink is followed, so more than top contacts
            // can come back.
            string url = BaseUserPath + "/contacts?$top=" + top;
            var result = new List<GraphContactInfo>();
            while (url != null)
            {
                using var doc = await GetJsonAsync(url, token).ConfigureAwait(false);
                var root = doc.RootElement;
                if (root.TryGetProperty("value", out var arr))
                    foreach (var item in arr.EnumerateArray())
                        result.Add(ParseContactInfo(item));
                url = root.TryGetProperty("@odata.nextLink", out var next) ? next.GetString() : null;
            }

            return result;
        }
        public GraphContactInfo CreateContact(MailApiContact contact)
        {
            return CreateContactAsync(contact).GetAwaiter().GetResult();
        }
        public void DeleteContact(string contactId)
        {
            DeleteContactAsync(contactId).GetAwaiter().GetResult();
        }
        /// <summary>
        /// A DELETE on the contact's URL under BaseUserPath; nothing is returned.
        /// </summary>
        public async Task DeleteContactAsync(string contactId, CancellationToken token = default)
        {
            string url = BaseUserPath + "/contacts/" + Uri.EscapeDataString(contactId);
            await DeleteAsync(url, token).ConfigureAwait(false);
        }
        public List<GraphEventInfo> ListEvents(int top = 50)
        {
            return ListEventsAsync(top).GetAwaiter().GetResult();
        }
        public async Task<List<GraphEventInfo>> ListEventsAsync(int top = 50,
            CancellationToken token = default)
        {
            // top only sets the page size here too; every page from the /events collection is
            // gathered.
            string url = BaseUserPath + "/events?$top=" + top;
            var result = new List<GraphEventInfo>();
            while (url != null)
            {
                using var doc = await GetJsonAsync(url, token).ConfigureAwait(false);
                var root = doc.RootElement;
                if (root.TryGetProperty("value", out var arr))
                    foreach (var item in arr.EnumerateArray())
                        result.Add(ParseEventInfo(item));
                url = root.TryGetProperty("@odata.nextLink", out var next) ? next.GetString() : null;
            }

            return result;
        }
        public GraphEventInfo CreateEvent(MailApiCalendar calendarEvent)
        {
            return CreateEventAsync(calendarEvent).GetAwaiter().GetResult();
        }
        public void DeleteEvent(string eventId)
        {
            DeleteEventAsync(eventId).GetAwaiter().GetResult();
        }
        public async Task DeleteEventAsync(string eventId, CancellationToken token = default)
        {
            // Uses the /calendar/events path rather than the /events path that ListEventsAsync
            // reads.
            string url = BaseUserPath + "/calendar/events/" + Uri.EscapeDataString(eventId);
            await DeleteAsync(url, token).ConfigureAwait(false);
        }
        public List<GraphTaskInfo> ListTasks(string taskListId = null, int top = 50)
        {
            return ListTasksAsync(taskListId, top).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Without a list id, tasks come from outlook/tasks; with one, from that task list. In both
        /// cases every page is gathered.
        /// </summary>
        public async Task<List<GraphTaskInfo>> ListTasksAsync(string taskListId = null, int top = 50,
            CancellationToken token = default)
        {
            string url;
            if (taskListId == null)
                url = BaseUserPath + "/outlook/tasks?$top=" + top;
            else
                url = BaseUserPath + "/outlook/taskLists/" + Uri.EscapeDataString(taskListId) +
                      "/tasks?$top=" + top;
            var result = new List<GraphTaskInfo>();
            while (url != null)
            {
                using var doc = await GetJsonAsync(url, token).ConfigureAwait(false);
                var root = doc.RootElement;
                if (root.TryGetProperty("value", out var arr))
                    foreach (var item in arr.EnumerateArray())
                        result.Add(ParseTaskInfo(item));
                url = root.TryGetProperty("@odata.nextLink", out var next) ? next.GetString() : null;
            }

            return result;
        }
        public GraphTaskInfo CreateTask(MailApiTask task, string taskListId = null)
        {
            return CreateTaskAsync(task, taskListId).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Builds a task body that holds only the fields the MailApiTask sets, except importance
        /// and sensitivity, which are always sent.
        /// </summary>
        public async Task<GraphTaskInfo> CreateTaskAsync(MailApiTask task, string taskListId = null,
            CancellationToken token = default)
        {
            if (task == null)
                throw new ArgumentNullException("task");
            var body = new Dictionary<string, object>();
            // An empty subject is left out, not sent as an empty string.
            if (!string.IsNullOrEmpty(task.Subject))
                body["subject"] = task.Subject;
            // BodyHtml takes precedence over Body. When both are empty, no body property is sent.
            if (!string.IsNullOrEmpty(task.BodyHtml))
                body["body"] = new Dictionary<string, string>
                {
                    ["contentType"] = "html", ["content"] = task.BodyHtml
                };
            else if (!string.IsNullOrEmpty(task.Body))
                body["body"] = new Dictionary<string, string>
                {
                    ["contentType"] = "text", ["content"] = task.Body
                };
            // Each date is converted to UTC and written with milliseconds; the T and the Z are
            // literal characters in this custom format. It is paired with timeZone "UTC".
            if (task.DueDate.HasValue)
                body["dueDateTime"] = new Dictionary<string, object>
                {
                    ["dateTime"] = task.DueDate.Value.ToUniversalTime()
                        .ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["timeZone"] = "UTC"
                };
            if (task.StartDate.HasValue)
                body["startDateTime"] = new Dictionary<string, object>
                {
                    ["dateTime"] = task.StartDate.Value.ToUniversalTime()
                        .ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["timeZone"] = "UTC"
                };
            if (task.DateCompleted.HasValue)
                body["completedDateTime"] = new Dictionary<string, object>
                {
                    ["dateTime"] = task.DateCompleted.Value.ToUniversalTime()
                        .ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["timeZone"] = "UTC"
                };
            // The enum member names are sent in lower case, even when they hold default values.
            body["importance"] = task.Importance.ToString().ToLowerInvariant();
            body["sensitivity"] = task.Sensitivity.ToString().ToLowerInvariant();
            // A null or empty category list is left out; otherwise a copy of the list is sent.
            if (task.Categories != null && task.Categories.Count > 0)
                body["categories"] = new List<string>(task.Categories);
            string url;
            if (taskListId == null)
                url = BaseUserPath + "/outlook/tasks";
            else
                url = BaseUserPath + "/outlook/taskLists/" + Uri.EscapeDataString(taskListId) + "/tasks";
            string json = JsonSerializer.Serialize(body);
            using var doc = await PostJsonAsync(url, json, token).ConfigureAwait(false);
            return ParseTaskInfo(doc.RootElement);
        }
        public void DeleteTask(string taskId, string taskListId = null)
        {
            DeleteTaskAsync(taskId, taskListId).GetAwaiter().GetResult();
        }
        public async Task DeleteTaskAsync(string taskId, string taskListId = null,
            CancellationToken token = default)
        {
            string url;
            // Without a list id, the task is addressed through outlook/tasks; with one, through
            // its list. Both ids are escaped separately.
            if (taskListId == null)
                url = BaseUserPath + "/outlook/tasks/" + Uri.EscapeDataString(taskId);
            else
                url = BaseUserPath + "/outlook/taskLists/" + Uri.EscapeDataString(taskListId) + "/tasks/" +
                      Uri.EscapeDataString(taskId);
            await DeleteAsync(url, token).ConfigureAwait(false);
        }
        public GraphDeltaResult SyncFolder(string folderId, string deltaToken = null)
        {
            return SyncFolderAsync(folderId, deltaToken).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Gathers a folder's changes across all delta pages and splits them into removed ids and
        /// new or changed messages, keeping the link for the next round.
        /// </summary>
        public async Task<GraphDeltaResult> SyncFolderAsync(string folderId, string deltaToken = null,
            CancellationToken token = default)
        {
            string url;
            // The first sync starts the folder's delta function with a fixed field list. Later
            // calls pass the saved deltaLink, a full URL that replaces the whole first URL, so
            // folderId is then not used.
            if (deltaToken == null)
                url = BaseUserPath + "/mailFolders/" + Uri.EscapeDataString(folderId) +
                      "/messages/delta?$top=100&$select=" + Uri.EscapeDataString(
                          "id,subject,from,toRecipients,ccRecipients,bccRecipients,receivedDateTime,isDraft,isRead,hasAttachments,internetMessageId");
            else
                url = deltaToken;
            var deltaResult = new GraphDeltaResult();
            var allMessages = new List<GraphMessageInfo>();
            while (url != null)
            {
                using var doc = await GetJsonAsync(url, token).ConfigureAwait(false);
                var root = doc.RootElement;
                // Items that carry @removed are deletions, and only their id is kept. GetProperty
                // throws KeyNotFoundException if such an item has no id.
                if (root.TryGetProperty("value", out var arr))
                    foreach (var item in arr.EnumerateArray())
                        if (item.TryGetProperty("@removed", out _))
                            deltaResult.DeletedMessageIds.Add(item.GetProperty("id").GetString());
                        else
                            allMessages.Add(ParseMessageInfo(item));
                // A nextLink means more pages remain in this round. A deltaLink comes on the last
                // page and is the value to pass as deltaToken on the next call.
                if (root.TryGetProperty("@odata.nextLink", out var next))
                {
                    url = next.GetString();
                }
                else if (root.TryGetProperty("@odata.deltaLink", out var delta))
                {
                    deltaResult.DeltaToken = delta.GetString();
                    url = null;
                }
                else
                {
                    // With neither link present, the loop ends and DeltaToken keeps the value
                    // GraphDeltaResult gave it.
                    url = null;
                }
            }

            // Every message returned by the delta pages, and not removed, ends up in
            // NewOrUpdatedMessages, whether it is new or changed.
            deltaResult.NewOrUpdatedMessages = allMessages;
            return deltaResult;
        }
    }
}
