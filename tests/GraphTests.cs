/*
 * Runs the mail clients against a local server process and against an in-memory EWS service.
 * GraphStandInFixture starts the server once for the class on a free loopback port and waits for
 * its ready line. It then hands out Office365Client instances that get tokens from that server,
 * each on a random user id so tests keep their mail apart. The Graph tests cover messages,
 * attachments, sending, contacts, events, tasks, delta sync, PST export and import, and token
 * checks. MemoryExchangeService answers the synchronizer's EWS calls from a dictionary and a
 * change log, so the EWS-to-PST sync and upload run without a server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Ixsazo.Mail.Clients.Exchange;
using Ixsazo.Mail.Clients.Graph;
using Ixsazo.Mail.Clients.Sync;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;
using Xunit;

namespace Tests;

/// <summary>Starts the Graph stand-in (stubs/GraphStandIn) on a free loopback port and stops it by process id.</summary>
public sealed class GraphStandInFixture : IDisposable
{
    /// <summary>
    /// Kept so the server can be killed when the fixture is disposed.
    /// </summary>
    private readonly Process process;

    public string Root { get; }

    public GraphStandInFixture()
    {
        // Binding port 0 lets the operating system pick a free port; the listener is stopped right
        // away so the server process can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // When DOTNET_HOST_PATH is set it names the dotnet host to use; otherwise dotnet is looked
        // up on the PATH. The arguments are the server assembly, the port, and the client id and
        // secret the server accepts.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "GraphStandIn.dll"), port.ToString(), "app-id", "app-secret" },
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        process = Process.Start(start)!;
        // Blocks until the server prints ready, so no test sends a request before it listens; any
        // other first line fails the fixture.
        Assert.Equal("ready", process.StandardOutput.ReadLine());
        Root = "http://127.0.0.1:" + port;
    }

    /// <summary>A client signed in with the client-credentials grant, on a mailbox of its own.</summary>
    public Office365Client NewMailbox() =>
        new(new OAuthTokenProvider("contoso", "app-id", "app-secret") { Authority = Root }, Root + "/v1.0")
        {
            // A random user id per client keeps each test's folders and items apart on the shared
            // server.
            TargetUserId = Guid.NewGuid().ToString("N") + "@contoso.test"
        };

    public void Dispose()
    {
        // WaitForExit after Kill makes sure the process has ended before its handle is disposed.
        process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}

/// <summary>The Graph tests run alone: one of them sets the process's local time zone for a moment.</summary>
[CollectionDefinition(nameof(GraphCollection), DisableParallelization = true)]
public class GraphCollection
{
}

[Collection(nameof(GraphCollection))]
public class GraphTests : IClassFixture<GraphStandInFixture>
{
    private readonly GraphStandInFixture server;

    public GraphTests(GraphStandInFixture server) => this.server = server;

    private static MailMessage Mail(string subject, string html = "")
    {
        // HtmlBody defaults to empty, and every mail gets one CC with a display name so the
        // recipient fields can be checked after a round trip.
        var message = new MailMessage("alice@contoso.test", "bob@contoso.test", subject, "plain " + subject) { HtmlBody = html };
        message.CC.Add(new MailAddress("carol@contoso.test", "Carol"));
        return message;
    }

    /// <summary>
    /// A unique path in the temp folder; each test deletes it in its finally block.
    /// </summary>
    private static string TempPst() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pst");

    [Fact]
    public async Task Messages_CreateListFetchUpdateMoveCopyDelete()
    {
        using var client = server.NewMailbox();
        var folder = client.CreateFolder("Projects");
        Assert.Contains(client.ListFolders(), f => f.Id == folder.Id && f.DisplayName == "Projects");

        var created = client.CreateMessage(folder.Id, Mail("Plan", "<p>The <b>plan</b></p>"));
        client.CreateMessage(folder.Id, Mail("Second"));
        client.CreateMessage(folder.Id, Mail("Third"));
        // The page size is 2; the client follows nextLink to the end.
        Assert.Equal(3, client.ListMessages(folder.Id, top: 2).Count);

        var fetched = client.FetchMessage(created.Id);
        Assert.Equal("Plan", fetched.Subject);
        using (var other = server.NewMailbox())
            Assert.Equal("Plan", (await other.FetchOutlookMessageAsync(client.TargetUserId, created.Id)).Subject);
        Assert.Equal("<p>The <b>plan</b></p>", fetched.HtmlBody);
        Assert.Equal("alice@contoso.test", fetched.From.Address);
        Assert.Equal("bob@contoso.test", Assert.Single(fetched.To).Address);
        Assert.Equal("Carol", Assert.Single(fetched.CC).DisplayName);

        // Only the named fields change, and the result shows both the new subject and the read
        // flag.
        var updated = client.UpdateMessage(created.Id, subject: "Plan B", isRead: true);
        Assert.Equal("Plan B", updated.Subject);
        Assert.True(updated.IsRead);

        client.MoveMessage(created.Id, KnownFolders.Inbox);
        // After the move, the project folder keeps Second and Third.
        Assert.Equal(2, client.ListMessages(folder.Id).Count);
        // In another language the inbox is found by its well-known name.
        client.UpdateFolder(KnownFolders.Inbox, "Posteingang");
        Assert.Equal("Plan B", client.FetchMessage("latest").Subject);
        // The copy gets its own id, so deleting the original below leaves the copy in place and
        // the Inbox empty.
        var copy = client.CopyMessage(created.Id, folder.Id);
        Assert.Equal("Plan B", client.FetchMapiMessage(copy.Id).Subject);
        client.DeleteMessage(created.Id);
        Assert.Empty(client.ListMessages(KnownFolders.Inbox));
    }

    [Fact]
    public async Task Attachments_SmallAndThroughUploadSession()
    {
        using var client = server.NewMailbox();
        var message = client.CreateMessage(KnownFolders.Drafts, Mail("Files"));
        client.AddAttachment(message.Id, "note.txt", Encoding.UTF8.GetBytes("hello"), "text/plain");
        // Six MiB plus three bytes is just over one chunk, so the upload takes two requests.
        var big = new byte[6 * 1024 * 1024 + 3];
        new Random(7).NextBytes(big);
        var chunks = new List<long>();
        var uploaded = await client.UploadLargeAttachmentAsync(message.Id, "big.bin", new MemoryStream(big),
            progress: (sent, total) => chunks.Add(sent));
        Assert.Equal(big.Length, uploaded.Size);
        // Progress reports cumulative bytes: 5,242,880 after the first chunk, then all 6,291,459.
        Assert.Equal(new long[] { 5 * 1024 * 1024, big.Length }, chunks);

        var listed = client.ListAttachments(message.Id);
        // Attachments are listed in the order they were added, so index 0 is the small note
        // deleted below.
        Assert.Equal(new[] { "note.txt", "big.bin" }, listed.Select(a => a.Name));
        Assert.Equal((listed[1].Id, "big.bin"), (uploaded.Id, uploaded.Name));
        var fetched = client.FetchMapiMessage(message.Id);
        // The large attachment must be put back together unchanged from both chunks.
        Assert.Equal(big, fetched.Attachments.Single(a => a.FileName == "big.bin").Data);

        client.DeleteAttachment(message.Id, listed[0].Id);
        Assert.Equal("big.bin", Assert.Single(client.ListAttachments(message.Id)).Name);
    }

    [Fact]
    public void SendMail_AndSendDraft_LandInSentItems()
    {
        using var client = server.NewMailbox();
        client.SendMail(Mail("Sent directly"));
        var draft = client.CreateMessage(KnownFolders.Drafts, Mail("Drafted"));
        // Sending the draft moves it out of Drafts, which must end up empty.
        client.SendDraft(draft.Id);

        Assert.Empty(client.ListMessages(KnownFolders.Drafts));
        var sent = client.ListMessages(KnownFolders.SentItems);
        Assert.Equal(new[] { "Drafted", "Sent directly" }, sent.Select(m => m.Subject));
        // Neither sent message is still marked as a draft.
        Assert.All(sent, m => Assert.False(m.IsDraft));
    }

    [Fact]
    public void ContactsEventsTasks_CreateListDelete()
    {
        using var client = server.NewMailbox();
        var contact = client.CreateContact(new MailApiContact("Bob Smith", "bob@contoso.test", "Contoso"));
        // The new mailbox starts with no contacts, so the created one is the only one listed.
        var listedContact = Assert.Single(client.ListContacts());
        Assert.Equal(("Bob Smith", "bob@contoso.test", "Contoso"), (listedContact.DisplayName, listedContact.EmailAddress, listedContact.CompanyName));
        client.DeleteContact(contact.Id);
        Assert.Empty(client.ListContacts());

        // A local time of +05:30 (the class runs alone, see GraphCollection): the event goes out in UTC.
        string? zone = Environment.GetEnvironmentVariable("TZ");
        // On Unix, .NET takes the local zone from TZ; ClearCachedData drops the cached local zone
        // so the change takes effect at once.
        Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
        TimeZoneInfo.ClearCachedData();
        try
        {
            // 10:00 local time at +05:30 is 04:30 UTC.
            var start = new DateTime(2025, 3, 4, 10, 0, 0, DateTimeKind.Local);
            var calendarEvent = client.CreateEvent(new MailApiCalendar("Room 1", "Standup", "Daily", start, start.AddMinutes(30)));
            var listedEvent = Assert.Single(client.ListEvents());
            Assert.Equal(("Standup", "Room 1"), (listedEvent.Subject, listedEvent.Location));
            // DateTimeOffset equality compares instants, so a UTC value from the service equals
            // the local-offset value built here.
            Assert.Equal(new DateTimeOffset(start), listedEvent.StartDateTime);
            Assert.Equal(new DateTimeOffset(start.AddMinutes(30)), listedEvent.EndDateTime);
            client.DeleteEvent(calendarEvent.Id);
            Assert.Empty(client.ListEvents());
        }
        finally
        {
            // Restores the previous value, or removes the variable if it was unset, and clears the
            // cache again so later code sees the real zone.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }

        var task = client.CreateTask(new MailApiTask("Report", "Write it") { Importance = MailApiImportance.High });
        var listedTask = Assert.Single(client.ListTasks());
        // The High importance comes back as the lowercase string high.
        Assert.Equal(("Report", "high"), (listedTask.Title, listedTask.Importance));
        using var http = new HttpClient();
        // A raw request with a fresh app token reads the stored task as JSON to check the body
        // text the client sent.
        http.DefaultRequestHeaders.Authorization = new("Bearer", new OAuthTokenProvider("contoso", "app-id", "app-secret") { Authority = server.Root }.GetAccessToken());
        // Result blocks on the request, since this test is synchronous.
        var stored = System.Text.Json.Nodes.JsonNode.Parse(http.GetStringAsync(client.BaseUserPath + "/outlook/tasks/" + task.Id).Result)!;
        Assert.Equal("Write it", (string?)stored["body"]?["content"]);
        client.DeleteTask(task.Id);
        Assert.Empty(client.ListTasks());
    }

    [Fact]
    public void SyncFolder_ReportsAddsThenChangesAndDeletesSinceTheToken()
    {
        using var client = server.NewMailbox();
        var kept = client.CreateMessage(KnownFolders.Inbox, Mail("Kept"));
        var gone = client.CreateMessage(KnownFolders.Inbox, Mail("Gone"));
        // The first sync has no token, so both existing messages count as new and none as deleted.
        var first = client.SyncFolder(KnownFolders.Inbox);
        Assert.Equal(2, first.NewOrUpdatedMessages.Count);
        Assert.Empty(first.DeletedMessageIds);

        client.CreateMessage(KnownFolders.Inbox, Mail("New"));
        // Marking Kept unread counts as a change, so Kept must come back with the new message.
        client.SetRead(kept.Id, false);
        client.DeleteMessage(gone.Id);
        var next = client.SyncFolder(KnownFolders.Inbox, first.DeltaToken);
        Assert.Equal(new[] { "Kept", "New" }, next.NewOrUpdatedMessages.Select(m => m.Subject).OrderBy(s => s));
        Assert.Equal(gone.Id, Assert.Single(next.DeletedMessageIds));
        // Each sync hands out a new token to start the next one from.
        Assert.NotEqual(first.DeltaToken, next.DeltaToken);
    }

    [Fact]
    public async Task ExportFolderToPst_AndImportItBack()
    {
        using var client = server.NewMailbox();
        client.CreateMessage(KnownFolders.Inbox, Mail("One", "<p>One</p>"));
        client.CreateMessage(KnownFolders.Inbox, Mail("Two"));
        string pstPath = TempPst();
        try
        {
            // Exporting the Inbox returns the number of messages written, two.
            Assert.Equal(2, await client.ExportMailboxToPstAsync(pstPath, KnownFolders.Inbox));
            using (var pst = OutlookDataFile.FromFile(pstPath, false))
                Assert.Equal(new[] { "One", "Two" }, pst.RootFolder.GetSubFolder("Archive")!.GetMessages().Select(m => m.Subject).OrderBy(s => s));

            var target = client.CreateFolder("Restored");
            // Importing back into a new folder returns two and keeps the HTML body of One.
            Assert.Equal(2, await client.ImportPstToMailboxAsync(pstPath, target.Id));
            var restored = client.ListMessages(target.Id).Single(m => m.Subject == "One");
            Assert.Equal("<p>One</p>", client.FetchMessage(restored.Id).HtmlBody);
            // Messages the service refuses are not counted as imported.
            Assert.Equal(0, await client.ImportPstToMailboxAsync(pstPath, "no-such-folder"));
        }
        finally
        {
            File.Delete(pstPath);
        }
    }

    [Fact]
    public async Task Tokens_WrongSecretOrUnknownBearerIsRefused()
    {
        var wrongSecret = new OAuthTokenProvider("contoso", "app-id", "guess") { Authority = server.Root };
        // A wrong client secret fails when the token is requested.
        await Assert.ThrowsAsync<HttpRequestException>(() => wrongSecret.GetAccessTokenAsync());
        // A client holding a token the server never issued is refused with 401 on its first
        // request.
        using var client = new Office365Client(new StaticTokenProvider("forged"), server.Root + "/v1.0");
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.ListFoldersAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    /// <summary>
    /// The caller's EWS service, in memory: the four members the synchronizer calls. Items are kept by
    /// URI with a change log; a sync state is the number of log entries already reported.
    /// </summary>
    public class MemoryExchangeService : DispatchProxy
    {
        /// <summary>
        /// Messages stored by URI; Put overwrites, so an edit replaces the entry.
        /// </summary>
        public readonly Dictionary<string, OutlookMessage> Items = new();
        /// <summary>
        /// Every message passed to AppendMessageAsync, in call order, for the upload assertions.
        /// </summary>
        public readonly List<OutlookMessage> Appended = new();
        /// <summary>
        /// Change log with one entry per Put, marked new only when the URI was not yet stored; a
        /// sync state is an index into it.
        /// </summary>
        private readonly List<(string Uri, bool IsNew)> log = new();

        public void Put(string uri, string subject)
        {
            // IsNew is worked out before the store below, so a second Put of the same URI logs a
            // change.
            log.Add((uri, !Items.ContainsKey(uri)));
            Items[uri] = new OutlookMessage("alice@contoso.test", "bob@contoso.test", subject, "body") { InternetMessageId = "<" + uri + "@contoso.test>" };
        }

        private static ExchangeMessageSummary Summary(string uri) => new() { UniqueUri = uri };

        /// <summary>
        /// DispatchProxy routes every interface call here; calls are matched by method name, and
        /// any member other than the four handled throws NotSupportedException.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method!.Name)
            {
                case "FetchItemAsync":
                    return Task.FromResult(Items[(string)args![0]!].Clone());
                case "ListMessagesAsync":
                    return Task.FromResult(new ExchangeMessageSummaryCollection(Items.Keys.Select(Summary)));
                case "AppendMessageAsync":
                    // The message is the second argument; a fresh GUID string is returned as the
                    // new item's id.
                    Appended.Add((OutlookMessage)args![1]!);
                    return Task.FromResult(Guid.NewGuid().ToString());
                case "SyncFolderAsync":
                    var state = (SyncState)args![0]!;
                    // An empty state means a first sync from entry 0; otherwise the state is the
                    // count of entries already reported. Example: after m1 and m2 the state is 2.
                    // Putting m2 and then m3 makes the log 4 long, so the next sync returns m2 as
                    // changed and m3 as new and hands back state 4.
                    int since = state.ItemsSyncState.Length == 0 ? 0 : int.Parse(state.ItemsSyncState);
                    var result = new SyncFolderResult { SyncObject = new SyncState(state.FolderUri, log.Count.ToString()) };
                    foreach (var (uri, isNew) in log.Skip(since))
                        (isNew ? result.NewItems : result.ChangedItems).Add(Summary(uri));
                    return Task.FromResult(result);
            }
            throw new NotSupportedException(method.Name);
        }
    }

    [Fact]
    public async Task SyncEwsToPst_IncrementalUpdatesInPlace_AndUploadsBack()
    {
        // The proxy implements IExchangeService; the cast through object reaches the
        // MemoryExchangeService behind it, for Put and Appended.
        var ews = DispatchProxy.Create<IExchangeService, MemoryExchangeService>();
        var service = (MemoryExchangeService)(object)ews;
        service.Put("m1", "First");
        service.Put("m2", "Second");
        string pstPath = TempPst(), fullPath = TempPst();
        try
        {
            using (var pst = OutlookDataFile.Create(pstPath))
            {
                var report = await ExchangeDataSynchronizer.SyncEwsToPstAsync(ews, pst, "inbox");
                // First run with no saved state, so both messages are added.
                Assert.Equal((2, 0), (report.MessagesAdded, report.MessagesUpdated));
                service.Put("m2", "Second, edited");
                service.Put("m3", "Third");
                report = await ExchangeDataSynchronizer.SyncEwsToPstAsync(ews, pst, "inbox",
                    new PstSyncOptions { SavedSyncState = report.NewSyncStateToken });
                // The edited m2 updates its PST copy in place and m3 is added, as the three
                // subjects in the reopened file below confirm.
                Assert.Equal((1, 1), (report.MessagesAdded, report.MessagesUpdated));
            }
            using (var pst = OutlookDataFile.FromFile(pstPath))
            {
                var inbox = pst.GetPredefinedFolder(StandardFolder.Inbox, false);
                Assert.Equal(new[] { "First", "Second, edited", "Third" }, inbox.GetMessages().Select(m => m.Subject).OrderBy(s => s));
                // Uploading the PST sends all three messages back through AppendMessageAsync.
                Assert.Equal(3, await ExchangeDataSynchronizer.UploadPstToEwsAsync(pst, ews));
                Assert.Equal(3, service.Appended.Count);
            }
            using (var full = OutlookDataFile.Create(fullPath))
                Assert.Equal(3, (await ExchangeDataSynchronizer.SyncEwsToPstAsync(ews, full, "Archive", new PstSyncOptions { Incremental = false })).MessagesAdded);
            using (var full = OutlookDataFile.FromFile(fullPath, false))
                Assert.Equal(3, full.RootFolder.GetSubFolder("Archive")!.ContentCount);
        }
        finally
        {
            File.Delete(pstPath);
            File.Delete(fullPath);
        }
    }

    [Fact]
    public async Task SyncGraphToPst_Incremental_ThenUploadPstToGraph()
    {
        using var client = server.NewMailbox();
        var first = client.CreateMessage(KnownFolders.Inbox, Mail("First"));
        var second = client.CreateMessage(KnownFolders.Inbox, Mail("Second"));
        string pstPath = TempPst();
        try
        {
            using (var pst = OutlookDataFile.Create(pstPath))
            {
                // No saved state, so both Inbox messages are added.
                var report = await ExchangeDataSynchronizer.SyncGraphToPstAsync(client, pst, KnownFolders.Inbox);
                Assert.Equal(2, report.MessagesAdded);
                client.UpdateMessage(first.Id, subject: "First, edited");
                client.CreateMessage(KnownFolders.Inbox, Mail("Third"));
                client.DeleteMessage(second.Id);
                report = await ExchangeDataSynchronizer.SyncGraphToPstAsync(client, pst, KnownFolders.Inbox,
                    new PstSyncOptions { SavedSyncState = report.NewSyncStateToken, MirrorDeletions = true });
                Assert.Equal((1, 1, 1), (report.MessagesAdded, report.MessagesUpdated, report.MessagesDeleted));
            }
            using (var pst = OutlookDataFile.FromFile(pstPath))
            {
                var inbox = pst.GetPredefinedFolder(StandardFolder.Inbox, false);
                Assert.Equal(new[] { "First, edited", "Third" }, inbox.GetMessages().Select(m => m.Subject).OrderBy(s => s));

                var target = client.CreateFolder("Uploaded");
                // Uploads the PST's Inbox, which now holds First, edited and Third, into a new
                // Graph folder.
                Assert.Equal(2, await ExchangeDataSynchronizer.UploadPstToGraphAsync(pst, client, StandardFolder.Inbox, target.Id));
                Assert.Equal(2, (await client.ListMessagesAsync(target.Id)).Count);
            }
        }
        finally
        {
            File.Delete(pstPath);
        }
    }
}
