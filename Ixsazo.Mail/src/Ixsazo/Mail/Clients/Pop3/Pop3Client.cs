/*
 * Runs a POP3 mailbox session over the connection managed by the EmailClient base, with a
 * synchronous and an asynchronous form of each operation. Most commands first call
 * EnsureConnectedAndAuthenticated, which connects on demand, reads the greeting, optionally
 * upgrades to TLS and logs in. Each command then sends one line, checks the status reply with
 * ValidateResponse and, for multi-line replies, reads until the termination line. Two dictionaries
 * cache the mapping between sequence numbers and unique ids; they are filled by the bulk id
 * listing or by single lookups, and emptied when a new connection is opened here or CommitDeletes
 * ends the session. Overloads taking a unique id resolve it to a sequence number first and then
 * reuse the numeric overload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.Clients;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Pop3;

/// <summary>
/// Each instance holds one server session and its id caches. The dictionaries are plain fields with
/// no locking, and all commands share one connection, so an instance serves one caller at a time.
/// </summary>
public class Pop3Client : EmailClient, IPop3Client
{
    /// <summary>
    /// Maps unique id to sequence number, compared without regard to case, so ids that differ only
    /// in letter case share one entry and lookups succeed whatever casing the caller uses.
    /// </summary>
    private readonly Dictionary<string, int> _uidToSeqCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reverse map from sequence number to unique id. It is always written together with the map
    /// above so the two stay mirrored, and GetMessageUniqueId consults it before any network
    /// traffic.
    /// </summary>
    private readonly Dictionary<int, string> _seqToUidCache = new Dictionary<int, string>();
    /// <summary>
    /// Set only after a bulk id listing has been read to its termination line. While it is false,
    /// the resolvers always refresh the listing before looking an id up. ClearUidCaches resets it.
    /// </summary>
    private bool _bulkUidCacheLoaded = false;

    public override int DefaultPort => 110;
    public override int DefaultSslPort => 995;

    public Pop3Client() : base() { }
    public Pop3Client(string host) : base(host) { }
    public Pop3Client(string host, int port) : base(host, port) { }
    public Pop3Client(string host, string username, string password) : base(host, username, password) { }
    public Pop3Client(string host, int port, string username, string password) : base(host, port, username, password) { }
    public Pop3Client(string host, int port, string username, string password, SecurityOptions securityOptions) : base(host, port, username, password, securityOptions) { }

    /// <summary>
    /// Sends the Pop3_Stat command and reads the count from the reply's second space-separated
    /// token. For a reply that splits into a status token, 7 and 5120, it returns 7. A missing or
    /// non-numeric token gives 0 instead of throwing.
    /// </summary>
    public int GetMessageCount()
    {
        EnsureConnectedAndAuthenticated();
        SendLine(Inline.Get("Pop3_Stat"));
        var response = ReadLine();
        ValidateResponse(response, Inline.Get("Pop3_Stat"));

        var parts = response.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && int.TryParse(parts[1], out int count) ? count : 0;
    }

    /// <summary>
    /// Same steps as GetMessageCount. The token reaches only the connect-and-login stage, because
    /// SendLineAsync and ReadLineAsync are called without it, so cancellation is not observed while
    /// a reply is awaited; the other async commands work the same way.
    /// </summary>
    public async Task<int> GetMessageCountAsync(CancellationToken token = default)
    {
        await EnsureConnectedAndAuthenticatedAsync(token).ConfigureAwait(false);
        await SendLineAsync(Inline.Get("Pop3_Stat")).ConfigureAwait(false);
        var response = await ReadLineAsync().ConfigureAwait(false);
        ValidateResponse(response, Inline.Get("Pop3_Stat"));

        var parts = response.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && int.TryParse(parts[1], out int count) ? count : 0;
    }

    /// <summary>
    /// Costs one status round-trip through GetMailboxInfo and keeps only the size part.
    /// </summary>
    public long GetMailboxSize()
    {
        return GetMailboxInfo().OccupiedSize;
    }

    public async Task<long> GetMailboxSizeAsync(CancellationToken token = default)
    {
        var info = await GetMailboxInfoAsync(token).ConfigureAwait(false);
        return info.OccupiedSize;
    }

    /// <summary>
    /// Parses the same status reply as GetMessageCount and also reads the third token as a long
    /// size. Each part falls back to 0 on its own, so a reply with only two tokens gives the count
    /// with a size of 0.
    /// </summary>
    public Pop3MailboxInfo GetMailboxInfo()
    {
        EnsureConnectedAndAuthenticated();
        SendLine(Inline.Get("Pop3_Stat"));
        var response = ReadLine();
        ValidateResponse(response, Inline.Get("Pop3_Stat"));

        var parts = response.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int count = parts.Length >= 2 && int.TryParse(parts[1], out int c) ? c : 0;
        long size = parts.Length >= 3 && long.TryParse(parts[2], out long s) ? s : 0;

        return new Pop3MailboxInfo(count, size);
    }

    public async Task<Pop3MailboxInfo> GetMailboxInfoAsync(CancellationToken token = default)
    {
        await EnsureConnectedAndAuthenticatedAsync(token).ConfigureAwait(false);
        await SendLineAsync(Inline.Get("Pop3_Stat")).ConfigureAwait(false);
        var response = await ReadLineAsync().ConfigureAwait(false);
        ValidateResponse(response, Inline.Get("Pop3_Stat"));

        var parts = response.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int count = parts.Length >= 2 && int.TryParse(parts[1], out int c) ? c : 0;
        long size = parts.Length >= 3 && long.TryParse(parts[2], out long s) ? s : 0;

        return new Pop3MailboxInfo(count, size);
    }

    public Pop3MessageInfoCollection ListMessages() => ListMessages(false);

    public Task<Pop3MessageInfoCollection> ListMessagesAsync(CancellationToken token = default) => ListMessagesAsync(false, token);

    /// <summary>
    /// Issues the full listing, then the bulk id listing, then, when fetchHeaders is set, one
    /// header request per message. With headers requested, the number of round-trips grows with the
    /// mailbox size.
    /// </summary>
    public Pop3MessageInfoCollection ListMessages(bool fetchHeaders)
    {
        EnsureConnectedAndAuthenticated();
        SendLine(Inline.Get("Pop3_List_All"));
        ValidateResponse(ReadLine(), Inline.Get("Pop3_List_All"));

        var collection = new Pop3MessageInfoCollection();

        while (true)
        {
            var line = ReadLine();
            // Exact string comparison; a line that differs in any character from the termination
            // text is treated as data and handled by the checks below.
            if (line == Inline.Get("Pop3_Termination")) break;

            // Each data line is read as a sequence number followed by a size. Lines with fewer
            // tokens or non-numeric values are skipped silently rather than failing the listing.
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                if (int.TryParse(parts[0], out int seq) && long.TryParse(parts[1], out long size))
                {
                    // The unique id starts as the Constant_Unknown text. It is replaced only if
                    // the bulk id listing below succeeds and has an entry for this number.
                    collection.Add(new Pop3MessageInfo(seq, size, Inline.Get("Constant_Unknown")));
                }
            }
        }

        // Runs on the same connection after the listing has been fully read. Any failure inside it
        // is swallowed, so a server that refuses the bulk id command still yields a listing.
        FetchBulkUids(collection);

        if (fetchHeaders)
        {
            foreach (var mi in collection)
            {
                // A failed header fetch leaves that item's Subject, From and Date at their
                // defaults, and the loop continues with the next message. Date uses
                // DateTime.TryParse with the current culture, so an unparsable value also leaves
                // Date unchanged.
                try
                {
                    var h = GetMessageHeaders(mi.SequenceNumber);
                    mi.Subject = h[Inline.Get("Header_Subject")] ?? string.Empty;
                    mi.From = h[Inline.Get("Header_From")] ?? string.Empty;
                    if (DateTime.TryParse(h[Inline.Get("Header_Date")], out DateTime d)) mi.Date = d;
                }
                catch { }
            }
        }

        return collection;
    }

    /// <summary>
    /// Asynchronous form of ListMessages, with the same order of commands and the same skipping
    /// rules.
    /// </summary>
    public async Task<Pop3MessageInfoCollection> ListMessagesAsync(bool fetchHeaders, CancellationToken token = default)
    {
        await EnsureConnectedAndAuthenticatedAsync(token).ConfigureAwait(false);
        await SendLineAsync(Inline.Get("Pop3_List_All")).ConfigureAwait(false);
        ValidateResponse(await ReadLineAsync().ConfigureAwait(false), Inline.Get("Pop3_List_All"));

        var collection = new Pop3MessageInfoCollection();

        while (true)
        {
            var line = await ReadLineAsync().ConfigureAwait(false);
            if (line == Inline.Get("Pop3_Termination")) break;

            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                if (int.TryParse(parts[0], out int seq) && long.TryParse(parts[1], out long size))
                {
                    collection.Add(new Pop3MessageInfo(seq, size, Inline.Get("Constant_Unknown")));
                }
            }
        }

        // Runs after the collection is built so the ids can be filled into its items.
        await FetchBulkUidsAsync(collection, token).ConfigureAwait(false);

        if (fetchHeaders)
        {
            foreach (var mi in collection)
            {
                try
                {
                    var h = await GetMessageHeadersAsync(mi.SequenceNumber, token).ConfigureAwait(false);
                    mi.Subject = h[Inline.Get("Header_Subject")] ?? string.Empty;
                    mi.From = h[Inline.Get("Header_From")] ?? string.Empty;
                    if (DateTime.TryParse(h[Inline.Get("Header_Date")], out DateTime d)) mi.Date = d;
                }
                catch { }
            }
        }

        return collection;
    }

    /// <summary>
    /// Answers from the cache without connecting when the number is known. DeleteMessage does not
    /// touch the caches, so a cached id is still returned for a number deleted in this session.
    /// </summary>
    public string GetMessageUniqueId(int sequenceNumber)
    {
        if (_seqToUidCache.TryGetValue(sequenceNumber, out var cachedUid)) return cachedUid;
        EnsureConnectedAndAuthenticated();

        SendLine(Inline.Get("Pop3_Uidl_Seq_Fmt", sequenceNumber));
        var response = ReadLine();
        ValidateResponse(response, Inline.Get("Pop3_Uidl_Seq_Fmt", sequenceNumber));

        var parts = response.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The id is taken from the third token of the single-line reply. A shorter reply returns
        // an empty string and leaves both caches unchanged.
        if (parts.Length >= 3)
        {
            var uid = parts[2];
            _seqToUidCache[sequenceNumber] = uid;
            _uidToSeqCache[uid] = sequenceNumber;
            return uid;
        }

        return string.Empty;
    }

    /// <summary>
    /// Asynchronous form of GetMessageUniqueId, with the same cache check before any connection is
    /// made.
    /// </summary>
    public async Task<string> GetMessageUniqueIdAsync(int sequenceNumber, CancellationToken token = default)
    {
        if (_seqToUidCache.TryGetValue(sequenceNumber, out var cachedUid)) return cachedUid;
        await EnsureConnectedAndAuthenticatedAsync(token).ConfigureAwait(false);

        await SendLineAsync(Inline.Get("Pop3_Uidl_Seq_Fmt", sequenceNumber)).ConfigureAwait(false);
        var response = await ReadLineAsync().ConfigureAwait(false);
        ValidateResponse(response, Inline.Get("Pop3_Uidl_Seq_Fmt", sequenceNumber));

        var parts = response.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 3)
        {
            var uid = parts[2];
            _seqToUidCache[sequenceNumber] = uid;
            _uidToSeqCache[uid] = sequenceNumber;
            return uid;
        }

        return string.Empty;
    }

    /// <summary>
    /// The size is the reply's third token. A shorter or non-numeric reply gives 0, which callers
    /// cannot tell apart from an empty message.
    /// </summary>
    public long GetMessageSize(int sequenceNumber)
    {
        EnsureConnectedAndAuthenticated();
        SendLine(Inline.Get("Pop3_List_Fmt", sequenceNumber));
        var response = ReadLine();
        ValidateResponse(response, Inline.Get("Pop3_List_Fmt", sequenceNumber));

        var parts = response.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 3 && long.TryParse(parts[2], out long size) ? size : 0;
    }

    public async Task<long> GetMessageSizeAsync(int sequenceNumber, CancellationToken token = default)
    {
        await EnsureConnectedAndAuthenticatedAsync(token).ConfigureAwait(false);
        await SendLineAsync(Inline.Get("Pop3_List_Fmt", sequenceNumber)).ConfigureAwait(false);
        var response = await ReadLineAsync().ConfigureAwait(false);
        ValidateResponse(response, Inline.Get("Pop3_List_Fmt", sequenceNumber));

        var parts = response.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 3 && long.TryParse(parts[2], out long size) ? size : 0;
    }

    /// <summary>
    /// Makes up to two round-trips: the size request always goes to the server, while the id may
    /// come from the cache.
    /// </summary>
    public Pop3MessageInfo GetMessageInfo(int sequenceNumber)
    {
        var size = GetMessageSize(sequenceNumber);
        var uid = GetMessageUniqueId(sequenceNumber);
        return new Pop3MessageInfo(sequenceNumber, size, uid);
    }

    public async Task<Pop3MessageInfo> GetMessageInfoAsync(int sequenceNumber, CancellationToken token = default)
    {
        var size = await GetMessageSizeAsync(sequenceNumber, token).ConfigureAwait(false);
        var uid = await GetMessageUniqueIdAsync(sequenceNumber, token).ConfigureAwait(false);
        return new Pop3MessageInfo(sequenceNumber, size, uid);
    }

    /// <summary>
    /// Resolves the id first, which may trigger a full listing, and then runs the numeric overload.
    /// </summary>
    public Pop3MessageInfo GetMessageInfo(string uniqueId)
    {
        int seq = ResolveToSequenceNumberImpl(uniqueId);
        return GetMessageInfo(seq);
    }

    public async Task<Pop3MessageInfo> GetMessageInfoAsync(string uniqueId, CancellationToken token = default)
    {
        int seq = await ResolveToSequenceNumberImplAsync(uniqueId, token).ConfigureAwait(false);
        return await GetMessageInfoAsync(seq, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Both forms download the whole message into one string before MailMessage.FromEml parses it,
    /// so memory use grows with message size.
    /// </summary>
    public MailMessage FetchMessage(int sequenceNumber) => MailMessage.FromEml(FetchMessageRawImpl(sequenceNumber));
    public async Task<MailMessage> FetchMessageAsync(int sequenceNumber, CancellationToken token = default) => MailMessage.FromEml(await FetchMessageRawImplAsync(sequenceNumber, token).ConfigureAwait(false));

    public MailMessage FetchMessage(string uniqueId)
    {
        int seqNum = ResolveToSequenceNumberImpl(uniqueId);
        return FetchMessage(seqNum);
    }

    public async Task<MailMessage> FetchMessageAsync(string uniqueId, CancellationToken token = default)
    {
        int seqNum = await ResolveToSequenceNumberImplAsync(uniqueId, token).ConfigureAwait(false);
        return await FetchMessageAsync(seqNum, token).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Converts through the parsed MailMessage, so a failure in fetching, parsing or conversion
    /// surfaces from this call.
    /// </summary>
    public Ixsazo.Mail.MailApi.OutlookMessage FetchMapiMessage(int sequenceNumber) => FetchMessage(sequenceNumber).ToMapiMessage();

    public async Task<Ixsazo.Mail.MailApi.OutlookMessage> FetchMapiMessageAsync(int sequenceNumber, CancellationToken token = default)
    {
        var msg = await FetchMessageAsync(sequenceNumber, token).ConfigureAwait(false);
        return msg.ToMapiMessage();
    }

    public Ixsazo.Mail.MailApi.OutlookMessage FetchMapiMessage(string uniqueId)
    {
        int seqNum = ResolveToSequenceNumberImpl(uniqueId);
        return FetchMapiMessage(seqNum);
    }

    public async Task<Ixsazo.Mail.MailApi.OutlookMessage> FetchMapiMessageAsync(string uniqueId, CancellationToken token = default)
    {
        int seqNum = await ResolveToSequenceNumberImplAsync(uniqueId, token).ConfigureAwait(false);
        return await FetchMapiMessageAsync(seqNum, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the Pop3_Top_Headers_Fmt command for the number and unfolds the reply into a
    /// HeaderCollection. A header's value collects in sb until the next line that is not a
    /// continuation closes it.
    /// </summary>
    public HeaderCollection GetMessageHeaders(int sequenceNumber)
    {
        EnsureConnectedAndAuthenticated();
        SendLine(Inline.Get("Pop3_Top_Headers_Fmt", sequenceNumber));
        ValidateResponse(ReadLine(), Inline.Get("Pop3_Top_Headers_Fmt", sequenceNumber));

        HeaderCollection headers = new HeaderCollection();
        string? currentHeader = null;
        var sb = new System.Text.StringBuilder();

        while (true)
        {
            var rawLine = ReadLine();
            if (rawLine == Inline.Get("Pop3_Termination")) break;

            var line = rawLine;
            // A line starting with the Pop3_Stuff_Prefix text loses exactly one leading character
            // before any other check.
            if (line.StartsWith(Inline.Get("Pop3_Stuff_Prefix"))) line = line.Substring(1);

            // A continuation line extends the open value, joined by the Pop3_Header_Whitespace_L
            // text and trimmed. For example, a line Name: a followed by a continuation line b
            // stores a, then that text, then b.
            if (line.StartsWith(Inline.Get("Pop3_Header_Whitespace_L")) || line.StartsWith(Inline.Get("Pop3_Header_Whitespace_T")))
            {
                sb.Append(Inline.Get("Pop3_Header_Whitespace_L")).Append(line.Trim());
                continue;
            }

            // Any line that is not a continuation first stores the header being collected, so a
            // value is final only once the following line has been seen.
            if (currentHeader != null)
            {
                headers[currentHeader] = sb.ToString().Trim();
                sb.Clear();
                currentHeader = null;
            }

            // A line with no colon, or with a colon in the first position, starts no header and is
            // dropped. Any line elsewhere in the reply that has a later colon becomes a header.
            int colon = line.IndexOf(':');
            if (colon > 0)
            {
                currentHeader = line.Substring(0, colon).Trim();
                sb.Append(line.Substring(colon + 1).Trim());
            }
        }

        // The last header is stored here, because no further line flushes it before the
        // termination line.
        if (currentHeader != null)
            headers[currentHeader] = sb.ToString().Trim();

        return headers;
    }

    /// <summary>
    /// Asynchronous form of GetMessageHeaders, with identical parsing rules.
    /// </summary>
    public async Task<HeaderCollection> GetMessageHeadersAsync(int sequenceNumber, CancellationToken token = default)
    {
        await EnsureConnectedAndAuthenticatedAsync(token).ConfigureAwait(false);
        await SendLineAsync(Inline.Get("Pop3_Top_Headers_Fmt", sequenceNumber)).ConfigureAwait(false);
        ValidateResponse(await ReadLineAsync().ConfigureAwait(false), Inline.Get("Pop3_Top_Headers_Fmt", sequenceNumber));

        HeaderCollection headers = new HeaderCollection();
        string? currentHeader = null;
        var sb = new System.Text.StringBuilder();

        while (true)
        {
            var rawLine = await ReadLineAsync().ConfigureAwait(false);
            if (rawLine == Inline.Get("Pop3_Termination")) break;

            var line = rawLine;
            if (line.StartsWith(Inline.Get("Pop3_Stuff_Prefix"))) line = line.Substring(1);

            if (line.StartsWith(Inline.Get("Pop3_Header_Whitespace_L")) || line.StartsWith(Inline.Get("Pop3_Header_Whitespace_T")))
            {
                sb.Append(Inline.Get("Pop3_Header_Whitespace_L")).Append(line.Trim());
                continue;
            }

            if (currentHeader != null)
            {
                headers[currentHeader] = sb.ToString().Trim();
                sb.Clear();
                currentHeader = null;
            }

            int colon = line.IndexOf(':');
            if (colon > 0)
            {
                currentHeader = line.Substring(0, colon).Trim();
                sb.Append(line.Substring(colon + 1).Trim());
            }
        }

        if (currentHeader != null)
            headers[currentHeader] = sb.ToString().Trim();

        return headers;
    }

    /// <summary>
    /// Resolving the id may issue a full listing before the header request.
    /// </summary>
    public HeaderCollection GetMessageHeaders(string uniqueId)
    {
        int seqNum = ResolveToSequenceNumberImpl(uniqueId);
        return GetMessageHeaders(seqNum);
    }

    public async Task<HeaderCollection> GetMessageHeadersAsync(string uniqueId, CancellationToken token = default)
    {
        int seqNum = await ResolveToSequenceNumberImplAsync(uniqueId, token).ConfigureAwait(false);
        return await GetMessageHeadersAsync(seqNum, token).ConfigureAwait(false);
    }

    /// <summary>
    /// File.WriteAllText with Encoding.UTF8 writes a byte order mark before the text, unlike the
    /// Stream overload below. Line breaks are the ones AppendLine produced during the fetch.
    /// </summary>
    public void SaveMessage(int sequenceNumber, string filePath)
    {
        var eml = FetchMessageRawImpl(sequenceNumber);
        File.WriteAllText(filePath, eml, System.Text.Encoding.UTF8);
    }

    public async Task SaveMessageAsync(int sequenceNumber, string filePath, CancellationToken token = default)
    {
        var eml = await FetchMessageRawImplAsync(sequenceNumber, token).ConfigureAwait(false);
        await File.WriteAllTextAsync(filePath, eml, System.Text.Encoding.UTF8, token).ConfigureAwait(false);
    }

    public void SaveMessage(string uniqueId, string filePath)
    {
        int seqNum = ResolveToSequenceNumberImpl(uniqueId);
        SaveMessage(seqNum, filePath);
    }

    public async Task SaveMessageAsync(string uniqueId, string filePath, CancellationToken token = default)
    {
        int seqNum = await ResolveToSequenceNumberImplAsync(uniqueId, token).ConfigureAwait(false);
        await SaveMessageAsync(seqNum, filePath, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the UTF-8 bytes without a byte order mark at the stream's current position. It
    /// neither flushes nor closes the stream, which stays with the caller.
    /// </summary>
    public void SaveMessage(int sequenceNumber, Stream stream)
    {
        var eml = FetchMessageRawImpl(sequenceNumber);
        var bytes = System.Text.Encoding.UTF8.GetBytes(eml);
        stream.Write(bytes, 0, bytes.Length);
    }

    public async Task SaveMessageAsync(int sequenceNumber, Stream stream, CancellationToken token = default)
    {
        var eml = await FetchMessageRawImplAsync(sequenceNumber, token).ConfigureAwait(false);
        var bytes = System.Text.Encoding.UTF8.GetBytes(eml);
        await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the Pop3_Dele_Fmt command for the number and throws Pop3Exception if the reply does
    /// not match. The id caches are not changed.
    /// </summary>
    public void DeleteMessage(int sequenceNumber)
    {
        EnsureConnectedAndAuthenticated();
        SendLine(Inline.Get("Pop3_Dele_Fmt", sequenceNumber));
        ValidateResponse(ReadLine(), Inline.Get("Pop3_Dele_Fmt", sequenceNumber));
    }

    public async Task DeleteMessageAsync(int sequenceNumber, CancellationToken token = default)
    {
        await EnsureConnectedAndAuthenticatedAsync(token).ConfigureAwait(false);
        await SendLineAsync(Inline.Get("Pop3_Dele_Fmt", sequenceNumber)).ConfigureAwait(false);
        ValidateResponse(await ReadLineAsync().ConfigureAwait(false), Inline.Get("Pop3_Dele_Fmt", sequenceNumber));
    }

    public void DeleteMessage(string uniqueId)
    {
        int seqNum = ResolveToSequenceNumberImpl(uniqueId);
        DeleteMessage(seqNum);
    }

    public async Task DeleteMessageAsync(string uniqueId, CancellationToken token = default)
    {
        int seqNum = await ResolveToSequenceNumberImplAsync(uniqueId, token).ConfigureAwait(false);
        await DeleteMessageAsync(seqNum, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the count once, then sends a delete for each number from 1 to that count. An error on
    /// one number is swallowed and the loop goes on, so the method never reports which deletions
    /// failed. If the connection drops, the next iteration reconnects through
    /// EnsureConnectedAndAuthenticated and continues in a new session.
    /// </summary>
    public void DeleteMessages()
    {
        int count = GetMessageCount();
        for (int i = 1; i <= count; i++)
        {
            try { DeleteMessage(i); } catch { }
        }
    }

    public async Task DeleteMessagesAsync(CancellationToken token = default)
    {
        int count = await GetMessageCountAsync(token).ConfigureAwait(false);
        for (int i = 1; i <= count; i++)
        {
            try { await DeleteMessageAsync(i, token).ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// Alias of Reset, which sends the Pop3_Rset command and validates the reply.
    /// </summary>
    public void UndeleteMessages() => Reset();

    public Task UndeleteMessagesAsync(CancellationToken token = default) => ResetAsync(token);

    public void Reset()
    {
        EnsureConnectedAndAuthenticated();
        SendLine(Inline.Get("Pop3_Rset"));
        ValidateResponse(ReadLine(), Inline.Get("Pop3_Rset"));
    }

    public async Task ResetAsync(CancellationToken token = default)
    {
        await EnsureConnectedAndAuthenticatedAsync(token).ConfigureAwait(false);
        await SendLineAsync(Inline.Get("Pop3_Rset")).ConfigureAwait(false);
        ValidateResponse(await ReadLineAsync().ConfigureAwait(false), Inline.Get("Pop3_Rset"));
    }

    /// <summary>
    /// Sends the Pop3_Quit command and reads one reply without checking it. Errors are swallowed,
    /// and the finally block always disconnects and empties the id caches. When not connected, the
    /// method returns at once and sends nothing.
    /// </summary>
    public void CommitDeletes()
    {
        if (!IsConnected) return;
        try
        {
            SendLine(Inline.Get("Pop3_Quit"));
            ReadLine();
        }
        catch { }
        finally { Disconnect(); ClearUidCaches(); }
    }

    public async Task CommitDeletesAsync(CancellationToken token = default)
    {
        if (!IsConnected) return;
        try
        {
            await SendLineAsync(Inline.Get("Pop3_Quit")).ConfigureAwait(false);
            await ReadLineAsync().ConfigureAwait(false);
        }
        catch { }
        finally { Disconnect(); ClearUidCaches(); }
    }

    /// <summary>
    /// Sends one command and validates the reply. When disconnected it connects and logs in first,
    /// so it also works as an explicit login.
    /// </summary>
    public void Noop()
    {
        EnsureConnectedAndAuthenticated();
        SendLine(Inline.Get("Pop3_Noop"));
        ValidateResponse(ReadLine(), Inline.Get("Pop3_Noop"));
    }

    public async Task NoopAsync(CancellationToken token = default)
    {
        await EnsureConnectedAndAuthenticatedAsync(token).ConfigureAwait(false);
        await SendLineAsync(Inline.Get("Pop3_Noop")).ConfigureAwait(false);
        ValidateResponse(await ReadLineAsync().ConfigureAwait(false), Inline.Get("Pop3_Noop"));
    }

    /// <summary>
    /// Blocks the calling thread until BackupAsync completes. GetResult rethrows exceptions as
    /// thrown, so the AggregateException of failed messages is not wrapped again.
    /// </summary>
    public void Backup(OutlookDataFile pst, string targetFolderName = "POP3 Mailbox", Action<int, int>? progressCallback = null)
    {
        BackupAsync(pst, targetFolderName, progressCallback).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Copies each listed message into a folder of the data file. The folder is found or created,
    /// the list is taken once without headers, and each message is fetched, converted and added.
    /// The file is saved before any failures are raised.
    /// </summary>
    public async Task BackupAsync(OutlookDataFile pst, string targetFolderName = "POP3 Mailbox", Action<int, int>? progressCallback = null, CancellationToken token = default)
    {
        if (pst == null) throw new ArgumentNullException(Inline.Get("Arg_PstNull"));
        // GetSubFolder is tried first; only a null result makes AddSubFolder create the folder
        // with the Container_IpfNote key.
        var folder = pst.RootFolder.GetSubFolder(targetFolderName, true) ?? pst.RootFolder.AddSubFolder(targetFolderName, Inline.Get("Container_IpfNote"));

        var list = await ListMessagesAsync(false, token).ConfigureAwait(false);
        int total = list.Count;
        int progress = 0;
        // Messages that could not be copied are reported after the rest is saved.
        var failures = new List<Exception>();

        foreach (var item in list)
        {
            // The counter is raised before the fetch, so the callback receives 1 through total,
            // including for messages that then fail. An empty mailbox never invokes it.
            progress++;
            progressCallback?.Invoke(progress, total);

            try
            {
                var mapiMsg = await FetchMapiMessageAsync(item.SequenceNumber, token).ConfigureAwait(false);
                // Each message is fetched by the sequence number taken from the listing above.
                folder.AddMessage(mapiMsg);
            }
            catch (Exception error) { failures.Add(error); }
        }
        pst.Save();
        // Thrown only after the save, so messages copied so far are kept. The exceptions appear in
        // listing order.
        if (failures.Count > 0) throw new AggregateException(failures);
    }

    /// <summary>
    /// Acts only when disconnected; an open connection is assumed to be logged in already. The
    /// order is: connect, clear the caches, read the greeting, optionally upgrade to TLS, then log
    /// in.
    /// </summary>
    private void EnsureConnectedAndAuthenticated()
    {
        if (!IsConnected)
        {
            Connect();
            // Cleared on each fresh connection, because the cached pairs came from the earlier
            // session.
            ClearUidCaches();
            ValidateResponse(ReadLine(), Inline.Get("Pop3_Greeting"));

            // The Pop3_Stls command is tried only for SSLExplicit and Auto; any other option skips
            // this block.
            if (SecurityOptions == SecurityOptions.SSLExplicit || SecurityOptions == SecurityOptions.Auto)
            {
                // tlsStarted separates a refusal from a failed upgrade. In Auto mode, a refusal or
                // a send or read error before the upgrade is swallowed and login continues on the
                // existing connection. Any error once UpgradeToTls has begun, or any error at all
                // in SSLExplicit mode, is rethrown.
                bool tlsStarted = false;
                try
                {
                    SendLine(Inline.Get("Pop3_Stls"));
                    string response = ReadLine();
                    if (response.StartsWith(Inline.Get("Pop3_Ok"), StringComparison.OrdinalIgnoreCase))
                    {
                        tlsStarted = true;
                        UpgradeToTls();
                    }
                    else if (SecurityOptions == SecurityOptions.SSLExplicit)
                        throw new Pop3Exception(Inline.Get("Pop3_Stls"), response);
                }
                catch { if (SecurityOptions == SecurityOptions.SSLExplicit || tlsStarted) throw; }
            }

            // Runs after the optional upgrade, so credentials travel over TLS whenever the upgrade
            // was started.
            Authenticate();
        }
    }

    private async Task EnsureConnectedAndAuthenticatedAsync(CancellationToken token)
    {
        if (!IsConnected)
        {
            await ConnectAsync(token).ConfigureAwait(false);
            ClearUidCaches();
            ValidateResponse(await ReadLineAsync().ConfigureAwait(false), Inline.Get("Pop3_Greeting"));

            if (SecurityOptions == SecurityOptions.SSLExplicit || SecurityOptions == SecurityOptions.Auto)
            {
                bool tlsStarted = false;
                try
                {
                    await SendLineAsync(Inline.Get("Pop3_Stls")).ConfigureAwait(false);
                    string response = await ReadLineAsync().ConfigureAwait(false);
                    if (response.StartsWith(Inline.Get("Pop3_Ok"), StringComparison.OrdinalIgnoreCase))
                    {
                        tlsStarted = true;
                        await UpgradeToTlsAsync(token).ConfigureAwait(false);
                    }
                    else if (SecurityOptions == SecurityOptions.SSLExplicit)
                        throw new Pop3Exception(Inline.Get("Pop3_Stls"), response);
                }
                catch { if (SecurityOptions == SecurityOptions.SSLExplicit || tlsStarted) throw; }
            }

            await AuthenticateAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Tries the token login first when a TokenProvider and a Username exist. A non-matching reply
    /// is not raised; it falls through to the Username and Password login. With an empty Username
    /// nothing is sent and the session stays unauthenticated.
    /// </summary>
    private void Authenticate()
    {
        if (TokenProvider != null && !string.IsNullOrEmpty(Username))
        {
            string? token = TokenProvider.GetAccessToken(false);
            string authStr = Inline.Get("Pop3_Auth_Prefix") + Username + Inline.Get("Pop3_Auth_Separator") + token + Inline.Get("Pop3_Auth_Suffix");
            // The prefix, Username, separator, token and suffix are joined into one string, then
            // UTF-8 and Base64 encoded. A null token concatenates as an empty string.
            string b64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authStr));

            SendLine(Inline.Get("Pop3_Auth_Cmd") + b64);
            string response = ReadLine();
            if (response.StartsWith(Inline.Get("Pop3_Ok"), StringComparison.OrdinalIgnoreCase)) return;
        }

        if (!string.IsNullOrEmpty(Username))
        {
            SendLine(Inline.Get("Pop3_User_Fmt", Username));
            // The _Short keys, not the formatted command lines, are passed as the exception
            // context here.
            ValidateResponse(ReadLine(), Inline.Get("Pop3_User_Fmt_Short"));

            SendLine(Inline.Get("Pop3_Pass_Fmt", Password));
            ValidateResponse(ReadLine(), Inline.Get("Pop3_Pass_Fmt_Short"));
        }
    }

    private async Task AuthenticateAsync(CancellationToken token)
    {
        if (TokenProvider != null && !string.IsNullOrEmpty(Username))
        {
            string? tokenObj = await TokenProvider.GetAccessTokenAsync(false, token).ConfigureAwait(false);
            string authStr = Inline.Get("Pop3_Auth_Prefix") + Username + Inline.Get("Pop3_Auth_Separator") + tokenObj + Inline.Get("Pop3_Auth_Suffix");
            string b64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authStr));

            await SendLineAsync(Inline.Get("Pop3_Auth_Cmd") + b64).ConfigureAwait(false);
            string response = await ReadLineAsync().ConfigureAwait(false);
            if (response.StartsWith(Inline.Get("Pop3_Ok"), StringComparison.OrdinalIgnoreCase)) return;
        }

        if (!string.IsNullOrEmpty(Username))
        {
            await SendLineAsync(Inline.Get("Pop3_User_Fmt", Username)).ConfigureAwait(false);
            ValidateResponse(await ReadLineAsync().ConfigureAwait(false), Inline.Get("Pop3_User_Fmt_Short"));

            await SendLineAsync(Inline.Get("Pop3_Pass_Fmt", Password)).ConfigureAwait(false);
            ValidateResponse(await ReadLineAsync().ConfigureAwait(false), Inline.Get("Pop3_Pass_Fmt_Short"));
        }
    }

    /// <summary>
    /// Reads the multi-line reply to the Pop3_Retr_Fmt command up to the termination line, which is
    /// not included in the result.
    /// </summary>
    private string FetchMessageRawImpl(int sequenceNumber)
    {
        EnsureConnectedAndAuthenticated();
        SendLine(Inline.Get("Pop3_Retr_Fmt", sequenceNumber));
        ValidateResponse(ReadLine(), Inline.Get("Pop3_Retr_Fmt", sequenceNumber));

        var sb = new System.Text.StringBuilder();
        while (true)
        {
            var line = ReadLine();
            if (line == Inline.Get("Pop3_Termination")) break;
            // The termination check above has to run first on the raw line, because this step
            // removes one leading character from lines that start with the Pop3_Stuff_Prefix text.
            if (line.StartsWith(Inline.Get("Pop3_Stuff_Prefix"))) line = line.Substring(1);
            // AppendLine uses Environment.NewLine, so the line breaks in the returned text follow
            // the host platform, not the server.
            sb.AppendLine(line);
        }
        return sb.ToString();
    }

    private async Task<string> FetchMessageRawImplAsync(int sequenceNumber, CancellationToken token)
    {
        await EnsureConnectedAndAuthenticatedAsync(token).ConfigureAwait(false);
        await SendLineAsync(Inline.Get("Pop3_Retr_Fmt", sequenceNumber)).ConfigureAwait(false);
        ValidateResponse(await ReadLineAsync().ConfigureAwait(false), Inline.Get("Pop3_Retr_Fmt", sequenceNumber));

        var sb = new System.Text.StringBuilder();
        while (true)
        {
            var line = await ReadLineAsync().ConfigureAwait(false);
            if (line == Inline.Get("Pop3_Termination")) break;
            if (line.StartsWith(Inline.Get("Pop3_Stuff_Prefix"))) line = line.Substring(1);
            sb.AppendLine(line);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Sends the Pop3_Uidl command on the current connection without connecting first, so callers
    /// must already be connected. A non-matching status reply or any exception leaves the list's
    /// ids unchanged.
    /// </summary>
    private void FetchBulkUids(Pop3MessageInfoCollection list)
    {
        try
        {
            SendLine(Inline.Get("Pop3_Uidl"));
            if (ReadLine().StartsWith(Inline.Get("Pop3_Ok"), StringComparison.OrdinalIgnoreCase))
            {
                var serverUidMap = new Dictionary<int, string>();
                while (true)
                {
                    var line = ReadLine();
                    if (line == Inline.Get("Pop3_Termination")) break;
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Lines are read as a sequence number followed by an id; lines with one token
                    // or a non-numeric number are skipped. Both caches are updated as each line
                    // arrives, overwriting earlier pairs for the same number or id.
                    if (parts.Length >= 2 && int.TryParse(parts[0], out int seq))
                    {
                        serverUidMap[seq] = parts[1];
                        _seqToUidCache[seq] = parts[1];
                        _uidToSeqCache[parts[1]] = seq;
                    }
                }
                // Set only after the termination line, so a listing cut short by an exception
                // leaves the flag false.
                _bulkUidCacheLoaded = true;
                // Ids are applied through the local map, so only ids from this reply reach the
                // items, never older cache entries.
                foreach (var item in list)
                {
                    if (serverUidMap.TryGetValue(item.SequenceNumber, out var uid))
                        item.UniqueId = uid;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Asynchronous form of FetchBulkUids, with the same swallowing of failures.
    /// </summary>
    private async Task FetchBulkUidsAsync(Pop3MessageInfoCollection list, CancellationToken token)
    {
        try
        {
            await SendLineAsync(Inline.Get("Pop3_Uidl")).ConfigureAwait(false);
            if ((await ReadLineAsync().ConfigureAwait(false)).StartsWith(Inline.Get("Pop3_Ok"), StringComparison.OrdinalIgnoreCase))
            {
                var serverUidMap = new Dictionary<int, string>();
                while (true)
                {
                    var line = await ReadLineAsync().ConfigureAwait(false);
                    if (line == Inline.Get("Pop3_Termination")) break;
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && int.TryParse(parts[0], out int seq))
                    {
                        serverUidMap[seq] = parts[1];
                        _seqToUidCache[seq] = parts[1];
                        _uidToSeqCache[parts[1]] = seq;
                    }
                }
                _bulkUidCacheLoaded = true;
                foreach (var item in list)
                {
                    if (serverUidMap.TryGetValue(item.SequenceNumber, out var uid))
                        item.UniqueId = uid;
                }
            }
        }
        catch { }
    }

    // A unique id is looked up first, since a server may use numeric ones; a number that is no
    // unique id is taken as a sequence number.
    private int ResolveToSequenceNumberImpl(string identifier)
    {
        // The listing is refreshed whenever the flag is false or the identifier is not a cached
        // id. A plain sequence number that is not an id therefore costs a full listing on every
        // call.
        if (!_bulkUidCacheLoaded || !_uidToSeqCache.ContainsKey(identifier)) ListMessages(false);
        if (_uidToSeqCache.TryGetValue(identifier, out int resolved)) return resolved;
        // Reached only when the refreshed caches lack the identifier. The number is returned
        // without being checked against the listing.
        if (int.TryParse(identifier, out int seq)) return seq;
        throw new Pop3Exception(Inline.Get("Pop3_Error_ResolveUid_Fmt", identifier));
    }

    /// <summary>
    /// Asynchronous form of the resolver, with the same lookup order and the same refresh rule.
    /// </summary>
    private async Task<int> ResolveToSequenceNumberImplAsync(string identifier, CancellationToken token)
    {
        if (!_bulkUidCacheLoaded || !_uidToSeqCache.ContainsKey(identifier))
            await ListMessagesAsync(false, token).ConfigureAwait(false);
        if (_uidToSeqCache.TryGetValue(identifier, out int resolved)) return resolved;
        if (int.TryParse(identifier, out int seq)) return seq;
        throw new Pop3Exception(Inline.Get("Pop3_Error_ResolveUid_Fmt", identifier));
    }

    /// <summary>
    /// Resets both maps and the loaded flag together. It is called after each connect made in this
    /// class and when CommitDeletes ends the session.
    /// </summary>
    private void ClearUidCaches()
    {
        _uidToSeqCache.Clear();
        _seqToUidCache.Clear();
        _bulkUidCacheLoaded = false;
    }

    /// <summary>
    /// Tests case-insensitively whether the reply starts with the Pop3_Ok text. On a mismatch it
    /// throws Pop3Exception carrying the given context and the raw reply line.
    /// </summary>
    private static void ValidateResponse(string response, string context)
    {
        if (!response.StartsWith(Inline.Get("Pop3_Ok"), StringComparison.OrdinalIgnoreCase))
            throw new Pop3Exception(context, response);
    }
}
