// Graph stand-in: a small local replacement for the Microsoft Graph mail service, which cannot be
// had here. An HTTP server (HttpListener) on 127.0.0.1:<port> that serves only the endpoints the
// library's Office365Client calls under /v1.0/me (or /v1.0/users/{id}, a mailbox each): mail
// folders, messages, attachments (with an upload session), sendMail, contacts, events, Outlook
// tasks and message delta queries, all kept in memory and answered from that state. Every /v1.0
// request must carry a bearer token that its client-credentials token endpoint
// (/{tenant}/oauth2/v2.0/token) issued for the client id and secret given on the command line.
// Usage: GraphStandIn <port> <clientId> <clientSecret>   (prints "ready" once it listens)
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

static class GraphStandIn
{
    static string root = "";
    static readonly HashSet<string> tokens = new();
    static readonly Dictionary<string, Mailbox> mailboxes = new();
    static readonly Dictionary<string, Upload> uploads = new();
    static long seq;
    static string? location;
    static DateTime lastTime;

    static void Main(string[] args)
    {
        root = "http://127.0.0.1:" + args[0];
        var listener = new HttpListener();
        listener.Prefixes.Add(root + "/");
        listener.Start();
        Console.WriteLine("ready");
        while (true)
        {
            var ctx = listener.GetContext();
            var input = new MemoryStream();
            ctx.Request.InputStream.CopyTo(input);
            (int Status, JsonNode? Body) reply;
            try
            {
                reply = Handle(ctx.Request, input.ToArray(), args[1], args[2]);
            }
            catch (KeyNotFoundException e)
            {
                reply = Error(404, e.Message);
            }
            catch (Exception e) when (e is FormatException or InvalidOperationException or NullReferenceException
                                          or System.Text.Json.JsonException)
            {
                reply = Error(400, e.Message);
            }
            ctx.Response.StatusCode = reply.Status;
            if (location != null)
                ctx.Response.RedirectLocation = location;
            location = null;
            if (reply.Body != null)
            {
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply.Body.ToJsonString()));
            }
            ctx.Response.Close();
        }
    }

    static (int, JsonNode?) Handle(HttpListenerRequest req, byte[] data, string clientId, string clientSecret)
    {
        var path = req.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToList();
        if (path.Count == 4 && path[1] == "oauth2" && path[3] == "token" && req.HttpMethod == "POST")
            return Token(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(data)), clientId, clientSecret);
        if (path.Count == 2 && path[0] == "upload" && req.HttpMethod == "PUT")
            return Chunk(path[1], req.Headers["Content-Range"], data);
        if (path.Count < 2 || path[0] != "v1.0")
            return Error(404, "Unknown path");
        string? auth = req.Headers["Authorization"];
        if (auth == null || !auth.StartsWith("Bearer ") || !tokens.Contains(auth.Substring(7)))
            return Error(401, "Missing or invalid bearer token");
        bool users = path[1] == "users" && path.Count > 2;
        string user = users ? path[2] : path[1];
        path.RemoveRange(0, users ? 3 : 2);
        // A mailbox is made on first use for any user segment, so every id gets its own empty
        // store. Microsoft Graph instead answers 404 for a user that does not exist.
        if (!mailboxes.TryGetValue(user, out var box))
            mailboxes[user] = box = new Mailbox();
        var json = data.Length > 0 ? JsonNode.Parse(data) as JsonObject : null;
        return box.Route(req.HttpMethod, path.ToArray(), req.QueryString, json ?? new JsonObject(), req.Url);
    }

    static (int, JsonNode?) Token(NameValueCollection form, string clientId, string clientSecret)
    {
        if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["scope"]))
            return (400, new JsonObject { ["error"] = "unsupported_grant_type" });
        if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
            return (401, new JsonObject { ["error"] = "invalid_client" });
        string token = NewId();
        // A token stays valid here for the life of the process, although the reply says it expires
        // in 3600 seconds. Tokens from the Microsoft identity platform are rejected once they
        // expire.
        tokens.Add(token);
        return (200, new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["access_token"] = token });
    }

    // One chunk of an upload session: it must start where the last one ended and the total must be
    // the size announced; the last chunk creates the attachment.
    static (int, JsonNode?) Chunk(string id, string? range, byte[] data)
    {
        if (!uploads.TryGetValue(id, out var up))
            return Error(404, "No such upload session");
        var m = Regex.Match(range ?? "", @"^bytes (\d+)-(\d+)/(\d+)$");
        if (!m.Success || long.Parse(m.Groups[1].Value) != up.Data.Length || long.Parse(m.Groups[3].Value) != up.Size
            || long.Parse(m.Groups[2].Value) - long.Parse(m.Groups[1].Value) + 1 != data.Length)
            return Error(416, "Unexpected Content-Range " + range);
        up.Data.Write(data);
        if (up.Data.Length < up.Size)
            return (202, new JsonObject { ["nextExpectedRanges"] = new JsonArray(up.Data.Length + "-") });
        uploads.Remove(id);
        up.Item["contentBytes"] = Convert.ToBase64String(up.Data.ToArray());
        // As Graph does, the last chunk's 201 carries no body, only the new attachment's Location.
        location = root + "/v1.0/Attachments('" + Str(up.Box.AddAttachment(up.Message, up.Item), "id") + "')";
        return (201, null);
    }

    static (int, JsonNode?) Error(int status, string message) =>
        (status, new JsonObject { ["error"] = new JsonObject { ["code"] = status.ToString(), ["message"] = message } });

    static string NewId() => Guid.NewGuid().ToString("N");

    static string Now()
    {
        var now = DateTime.UtcNow;
        lastTime = now > lastTime ? now : lastTime.AddMilliseconds(1);
        return lastTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
    }

    static string? Str(JsonNode? node, string name) => node?[name]?.GetValue<string>();

    // A page of a collection: $top items (10 by default) from $skip on, with a nextLink while more remain.
    static JsonObject Page(IEnumerable<JsonNode> items, NameValueCollection q, Uri url)
    {
        int top = int.TryParse(q["$top"], out var t) ? t : 10, skip = int.TryParse(q["$skip"], out var s) ? s : 0;
        var all = items.ToList();
        var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(top).Select(n => n.DeepClone()).ToArray()) };
        if (skip + top < all.Count)
        {
            var next = HttpUtility.ParseQueryString(url.Query);
            next["$skip"] = (skip + top).ToString();
            page["@odata.nextLink"] = url.GetLeftPart(UriPartial.Path) + "?" + next;
        }
        return page;
    }

    class Upload
    {
        public required Mailbox Box;
        public required JsonObject Message;
        public required JsonObject Item;
        public long Size;
        public readonly MemoryStream Data = new();
    }

    class Mailbox
    {
        readonly List<JsonObject> folders = new();
        readonly List<JsonObject> messages = new();
        // Delta state: the sequence number of each message's last change, and the removals from folders.
        readonly Dictionary<string, long> changed = new();
        readonly List<(string Folder, string Id, long Seq)> removed = new();
        readonly Dictionary<string, List<JsonObject>> items = new();
        readonly string rootId = NewId();

        public Mailbox()
        {
            folders.Add(new JsonObject { ["id"] = rootId, ["displayName"] = "Top of Information Store", ["wellKnownName"] = "msgfolderroot" });
            foreach (var (name, wellKnown) in new[] { ("Inbox", "inbox"), ("Drafts", "drafts"), ("Sent Items", "sentitems"),
                         ("Deleted Items", "deleteditems"), ("Outbox", "outbox"), ("Junk Email", "junkemail"), ("Archive", "archive") })
                folders.Add(new JsonObject { ["id"] = NewId(), ["displayName"] = name, ["parentFolderId"] = rootId, ["wellKnownName"] = wellKnown });
        }

        public (int, JsonNode?) Route(string method, string[] path, NameValueCollection q, JsonObject json, Uri url)
        {
            switch (method, path)
            {
                // Graph lists the top-level folders by display name, so Inbox is not first.
                case ("GET", ["mailFolders"]): return (200, Page(Children(rootId).OrderBy(f => Str(f, "displayName"), StringComparer.Ordinal), q, url));
                case ("POST", ["mailFolders"]): return AddFolder(Str(json, "displayName"), rootId);
                case ("GET", ["mailFolders", var f]): return (200, FolderJson(Folder(f)));
                case ("PATCH", ["mailFolders", var f]):
                    Folder(f)["displayName"] = Str(json, "displayName");
                    return (200, FolderJson(Folder(f)));
                case ("DELETE", ["mailFolders", var f]):
                    DeleteFolder(Folder(f));
                    return (204, null);
                case ("GET", ["mailFolders", var f, "childFolders"]): return (200, Page(Children(Folder(f)["id"]!.ToString()), q, url));
                case ("POST", ["mailFolders", var f, "childFolders"]): return AddFolder(Str(json, "displayName"), Folder(f)["id"]!.ToString());
                case ("POST", ["mailFolders", var f, "move"]):
                    Folder(f)["parentFolderId"] = Str(Folder(Str(json, "destinationId")!), "id");
                    return (200, FolderJson(Folder(f)));
                case ("POST", ["mailFolders", var f, "copy"]):
                    return (201, FolderJson(CopyFolder(Folder(f), Str(Folder(Str(json, "destinationId")!), "id")!)));
                case ("GET", ["mailFolders", var f, "messages"]): return ListMessages(Folder(f), q, url);
                case ("POST", ["mailFolders", var f, "messages"]): return (201, MessageJson(AddMessage(json, Folder(f), true), false));
                case ("GET", ["mailFolders", var f, "messages", "delta"]): return (200, Delta(Folder(f), q, url));
                // Only $expand=attachments is read here. Other query options such as $select are
                // ignored, while Graph applies them.
                case ("GET", ["messages", var m]): return (200, MessageJson(Message(m), q["$expand"] == "attachments"));
                case ("PATCH", ["messages", var m]):
                    foreach (var (key, value) in json.Where(p => p.Key is not ("id" or "parentFolderId" or "attachments")).ToList())
                        Message(m)[key] = value?.DeepClone();
                    Touch(Message(m));
                    return (200, MessageJson(Message(m), false));
                case ("DELETE", ["messages", var m]):
                    Remove(Message(m));
                    messages.Remove(Message(m));
                    return (204, null);
                case ("POST", ["messages", var m, "move"]):
                    MoveMessage(Message(m), Str(Folder(Str(json, "destinationId")!), "id")!);
                    return (201, MessageJson(Message(m), false));
                case ("POST", ["messages", var m, "copy"]):
                    return (201, MessageJson(AddMessage(Message(m), Folder(Str(json, "destinationId")!), null), false));
                case ("POST", ["messages", var m, "send"]):
                    if (Message(m)["isDraft"]?.GetValue<bool>() != true)
                        return Error(400, "Only a draft can be sent");
                    Message(m)["isDraft"] = false;
                    Message(m)["sentDateTime"] = Now();
                    MoveMessage(Message(m), Str(Folder("sentitems"), "id")!);
                    return (202, null);
                case ("POST", ["sendMail"]):
                    if (json["message"] is not JsonObject sent)
                        return Error(400, "No message");
                    if (json["saveToSentItems"]?.GetValue<bool>() != false)
                        AddMessage(sent, Folder("sentitems"), false);
                    return (202, null);
                case ("GET", ["messages", var m, "attachments"]):
                    return (200, new JsonObject { ["value"] = Message(m)["attachments"]!.DeepClone() });
                case ("POST", ["messages", var m, "attachments"]):
                    return (201, AddAttachment(Message(m), json));
                case ("DELETE", ["messages", var m, "attachments", var a]):
                    var list = Message(m)["attachments"]!.AsArray();
                    list.Remove(list.FirstOrDefault(x => Str(x, "id") == a) ?? throw new KeyNotFoundException("No such attachment"));
                    Touch(Message(m));
                    return (204, null);
                case ("POST", ["messages", var m, "attachments", "createUploadSession"]):
                    var item = json["AttachmentItem"]!.AsObject();
                    string id = NewId();
                    uploads[id] = new Upload
                    {
                        Box = this, Message = Message(m), Size = item["size"]!.GetValue<long>(),
                        Item = new JsonObject { ["name"] = Str(item, "name"), ["contentType"] = Str(item, "contentType"), ["isInline"] = item["isInline"]?.DeepClone() }
                    };
                    return (201, new JsonObject { ["uploadUrl"] = root + "/upload/" + id, ["nextExpectedRanges"] = new JsonArray("0-") });
                case (_, ["calendar", "events", .. var rest]): return Items("events", method, rest, json, q, url);
                case (_, ["outlook", "tasks", .. var rest]): return Items("tasks", method, rest, json, q, url);
                case (_, ["outlook", "taskLists", var l, "tasks", .. var rest]): return Items("tasks/" + l, method, rest, json, q, url);
                case (_, [var kind and ("contacts" or "events"), .. var rest]): return Items(kind, method, rest, json, q, url);
            }
            return Error(404, "Not served by the stand-in: " + method + " " + string.Join("/", path));
        }

        JsonObject Folder(string idOrName) =>
            folders.FirstOrDefault(f => Str(f, "id") == idOrName || Str(f, "wellKnownName") == idOrName.ToLowerInvariant())
            ?? throw new KeyNotFoundException("No such folder: " + idOrName);

        JsonObject Message(string id) =>
            messages.FirstOrDefault(m => Str(m, "id") == id) ?? throw new KeyNotFoundException("No such message: " + id);

        IEnumerable<JsonNode> Children(string parentId) =>
            folders.Where(f => Str(f, "parentFolderId") == parentId).Select(FolderJson);

        JsonObject FolderJson(JsonObject folder)
        {
            var json = (JsonObject)folder.DeepClone();
            var content = messages.Where(m => Str(m, "parentFolderId") == Str(folder, "id")).ToList();
            json["childFolderCount"] = folders.Count(f => Str(f, "parentFolderId") == Str(folder, "id"));
            json["totalItemCount"] = content.Count;
            json["unreadItemCount"] = content.Count(m => m["isRead"]?.GetValue<bool>() != true);
            return json;
        }

        (int, JsonNode?) AddFolder(string? name, string parentId)
        {
            if (string.IsNullOrEmpty(name))
                return Error(400, "displayName is required");
            if (folders.Any(f => Str(f, "parentFolderId") == parentId && string.Equals(Str(f, "displayName"), name, StringComparison.OrdinalIgnoreCase)))
                return Error(409, "A folder with that name already exists");
            var folder = new JsonObject { ["id"] = NewId(), ["displayName"] = name, ["parentFolderId"] = parentId };
            folders.Add(folder);
            return (201, FolderJson(folder));
        }

        JsonObject CopyFolder(JsonObject folder, string parentId)
        {
            var copy = new JsonObject { ["id"] = NewId(), ["displayName"] = Str(folder, "displayName"), ["parentFolderId"] = parentId };
            folders.Add(copy);
            foreach (var m in messages.Where(m => Str(m, "parentFolderId") == Str(folder, "id")).ToList())
                AddMessage(m, copy, null);
            foreach (var child in folders.Where(f => Str(f, "parentFolderId") == Str(folder, "id")).ToList())
                CopyFolder(child, Str(copy, "id")!);
            return copy;
        }

        void DeleteFolder(JsonObject folder)
        {
            foreach (var child in folders.Where(f => Str(f, "parentFolderId") == Str(folder, "id")).ToList())
                DeleteFolder(child);
            foreach (var m in messages.Where(m => Str(m, "parentFolderId") == Str(folder, "id")).ToList())
            {
                Remove(m);
                messages.Remove(m);
            }
            folders.Remove(folder);
        }

        // A new message from a posted resource (a draft), from sendMail (sent) or a copy (as it was).
        JsonObject AddMessage(JsonObject source, JsonObject folder, bool? draft)
        {
            var m = (JsonObject)source.DeepClone();
            string id = NewId(), now = Now();
            m["id"] = id;
            m["parentFolderId"] = Str(folder, "id");
            if (draft != null)
            {
                m["isDraft"] = draft;
                m["isRead"] = true;
                m["createdDateTime"] = now;
                m["receivedDateTime"] = now;
                if (draft == false)
                    m["sentDateTime"] = now;
                m["internetMessageId"] ??= "<" + id + "@127.0.0.1>";
            }
            string content = Str(m["body"], "content") ?? "";
            string text = Str(m["body"], "contentType")?.ToLowerInvariant() == "html" ? Regex.Replace(content, "<[^>]*>", "") : content;
            m["bodyPreview"] = text.Length > 255 ? text.Substring(0, 255) : text;
            var attachments = m["attachments"]?.AsArray().Select(a => a!.AsObject()).ToList() ?? new();
            m["attachments"] = new JsonArray();
            messages.Add(m);
            foreach (var a in attachments)
                AddAttachment(m, (JsonObject)a.DeepClone());
            Touch(m);
            return m;
        }

        public JsonObject AddAttachment(JsonObject message, JsonObject item)
        {
            // Every attachment is stored as a file attachment, whatever @odata.type the request
            // gave. Graph also keeps item and reference attachments as their own types.
            item["@odata.type"] = "#microsoft.graph.fileAttachment";
            item["id"] = NewId();
            item["size"] = Convert.FromBase64String(Str(item, "contentBytes") ?? "").Length;
            item["isInline"] ??= false;
            message["attachments"]!.AsArray().Add(item);
            Touch(message);
            return (JsonObject)item.DeepClone();
        }

        JsonObject MessageJson(JsonObject message, bool expandAttachments)
        {
            var json = (JsonObject)message.DeepClone();
            json["hasAttachments"] = json["attachments"]!.AsArray().Count > 0;
            if (!expandAttachments)
                json.Remove("attachments");
            return json;
        }

        void Touch(JsonObject message) => changed[Str(message, "id")!] = ++seq;

        void Remove(JsonObject message) => removed.Add((Str(message, "parentFolderId")!, Str(message, "id")!, ++seq));

        void MoveMessage(JsonObject message, string folderId)
        {
            Remove(message);
            message["parentFolderId"] = folderId;
            Touch(message);
        }

        (int, JsonNode?) ListMessages(JsonObject folder, NameValueCollection q, Uri url)
        {
            // Graph accepts $filter, $search and other $orderby values on this list, while here
            // each of them gives 400.
            if (q["$filter"] != null || q["$search"] != null || (q["$orderby"] ?? "receivedDateTime desc") != "receivedDateTime desc")
                return Error(400, "The stand-in orders by receivedDateTime desc and does not filter or search");
            var list = messages.Where(m => Str(m, "parentFolderId") == Str(folder, "id"))
                .OrderByDescending(m => Str(m, "receivedDateTime"), StringComparer.Ordinal)
                .Select(m => MessageJson(m, false));
            return (200, Page(list, q, url));
        }

        // Changes of a folder since the sequence number in $deltatoken (all messages without one); the
        // last page carries the deltaLink for the next round.
        JsonObject Delta(JsonObject folder, NameValueCollection q, Uri url)
        {
            string folderId = Str(folder, "id")!;
            long since = long.TryParse(q["$deltatoken"], out var t) ? t : 0;
            var present = messages.Where(m => Str(m, "parentFolderId") == folderId).ToList();
            var changes = present.Where(m => changed[Str(m, "id")!] > since).OrderBy(m => changed[Str(m, "id")!])
                .Select(m => (JsonNode)MessageJson(m, false)).ToList();
            if (since > 0)
                changes.AddRange(removed.Where(r => r.Folder == folderId && r.Seq > since && present.All(m => Str(m, "id") != r.Id))
                    .Select(r => r.Id).Distinct()
                    .Select(id => new JsonObject { ["id"] = id, ["@removed"] = new JsonObject { ["reason"] = "deleted" } }));
            var page = Page(changes, q, url);
            if (page["@odata.nextLink"] == null)
                page["@odata.deltaLink"] = url.GetLeftPart(UriPartial.Path) + "?$deltatoken=" + seq;
            return page;
        }

        // Contacts, events and tasks: a collection each, listed, created, read and deleted by id.
        (int, JsonNode?) Items(string kind, string method, string[] rest, JsonObject json, NameValueCollection q, Uri url)
        {
            if (!items.TryGetValue(kind, out var list))
                items[kind] = list = new();
            // A PATCH to a contact, event or task gets 404 here, while Graph updates the item.
            switch (method, rest)
            {
                case ("GET", []): return (200, Page(list, q, url));
                case ("POST", []):
                    var item = (JsonObject)json.DeepClone();
                    item["id"] = NewId();
                    item["createdDateTime"] = Now();
                    list.Add(item);
                    return (201, item.DeepClone());
                case ("GET", [var id]): return (200, list.FirstOrDefault(i => Str(i, "id") == id)?.DeepClone() ?? throw new KeyNotFoundException(id));
                case ("DELETE", [var id]):
                    if (list.RemoveAll(i => Str(i, "id") == id) == 0)
                        throw new KeyNotFoundException("No such item: " + id);
                    return (204, null);
            }
            return Error(404, "Not served by the stand-in");
        }
    }
}
