using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Common;

namespace Ixsazo.Mail.DataFile;

/// <summary>
/// Represents a PST folder node (NID_TYPE_HIERARCHY = 0x2).
/// </summary>
public class DataFolder
{
    // Node ID layout constants.
    private const int NID_TYPE_BITS = 5;
    private const uint NID_TYPE_HIERARCHY = 0x2;
    private const uint NID_TYPE_NORMAL_MESSAGE = 0x4;

    // Sequence counters for MAPI-like node IDs.
    // These are static to ensure unique IDs across the runtime instance.
    private static uint _nextFolderSequence = 0x402; // 1026
    private static uint _nextMessageSequence = 0x10000; // 65536

    // Backing collections
    private readonly List<DataFolder> _subfolders = new();
    private readonly List<OutlookMessage> _messages = new();

    /// <summary>
    /// Properties are keyed by full tag, so the same property ID with a different type counts as a
    /// separate entry.
    /// </summary>
    private readonly Dictionary<uint, MailApiProperty> _properties = [];

    // Identity
    private string _displayName = string.Empty;
    private string _containerClass = CommonStrings.msg_IpfNote;

    // NodeId: NID_TYPE_HIERARCHY (0x2) within the 5-bit NID type portion.
    private uint _nodeId;

    private byte[]? _entryIdBytes;

    private string _entryId = string.Empty;

    /// <summary>
    /// Gets the 32-bit MAPI-like Node ID for this folder.
    /// Format: [Sequence (27 bits)][Type (5 bits)]
    /// Type is 0x2 (NID_TYPE_HIERARCHY).
    /// </summary>
    public uint NodeId
    {
        get => _nodeId;
        internal set
        {
            _nodeId = value;
            // An id read from a file moves the counter past it, so a folder made later never
            // takes the same id.
            AdvanceSequence(ref _nextFolderSequence, value >> NID_TYPE_BITS);
        }
    }

    /// <summary>
    /// Raises a sequence counter to at least the given value.
    /// </summary>
    private static void AdvanceSequence(ref uint counter, uint seen)
    {
        uint current;
        while ((current = Volatile.Read(ref counter)) < seen && Interlocked.CompareExchange(ref counter, seen, current) != current)
        {
        }
    }

    /// <summary>
    /// Gets the raw 27-bit sequence number (folder index) that the PC uses
    /// to look up per-folder metadata (property pages, search criteria, …).
    /// <para>
    /// The full <see cref="NodeId"/> encodes this index in its upper 27 bits
    /// (<c>NodeId &gt;&gt; 5</c>) and adds a 5-bit type tag on the lower bits.
    /// Callers that need to reproduce the PST sub-node address directly should
    /// use this property instead of manual bit arithmetic.
    /// </para>
    /// </summary>
    public uint FolderIndex => _nodeId >> NID_TYPE_BITS;

    /// <summary>
    /// Gets or sets the display name of the folder.
    /// </summary>
    public string DisplayName
    {
        get => _displayName;
        set => _displayName = value;
    }

    public string ContainerClass
    {
        get => _containerClass;
        set => _containerClass = value;
    }

    /// <summary>
    /// Gets the raw bytes for the entry id.
    /// </summary>
    public byte[]? EntryIdBytes
    {
        get => _entryIdBytes;
        internal set => _entryIdBytes = value;
    }

    /// <summary>
    /// Gets the full entry id as a string.
    /// </summary>
    public string EntryId
    {
        get => _entryId;
        internal set => _entryId = value;
    }

    public string EntryIdString => EntryId;

    /// <summary>
    /// Gets or sets the parent folder.
    /// </summary>
    public DataFolder? Parent { get; internal set; }

    /// <summary>
    /// Gets or sets the last modification time.
    /// </summary>
    public DateTime? LastModificationTime { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Gets the number of items in the folder.
    /// </summary>
    public int ContentCount => _messages.Count;

    /// <summary>
    /// Gets the number of unread items in the folder.
    /// </summary>
    public int UnreadCount => _messages.Count(m => !m.Flags.HasFlag(MailApiMessageFlags.Read));

    /// <summary>
    /// Gets whether the folder has any subfolders.
    /// </summary>
    public bool HasSubFolders => _subfolders.Count > 0;

    /// <summary>
    /// Gets a read-only view of the MAPI properties on this folder.
    /// Use <see cref="SetProperty"/>, <see cref="GetProperty"/>, and
    /// <see cref="RemoveProperty"/> to manage individual entries.
    /// </summary>
    public IReadOnlyDictionary<uint, MailApiProperty> Properties => _properties;

    // -----------------------------------------------------------------------
    // Node-ID sequence helpers
    // -----------------------------------------------------------------------

    public static uint MakeFolderNid(uint folderIndex) => (folderIndex << NID_TYPE_BITS) | NID_TYPE_HIERARCHY;
    /// <summary>
    /// The index is shifted left by five bits, so any index at or above 2^27 loses its top bits and
    /// can produce a node ID that repeats a smaller one. For example, index 0x10000 gives 0x200004.
    /// </summary>
    public static uint MakeMessageNid( uint msgIndex ) => (msgIndex << NID_TYPE_BITS) | NID_TYPE_NORMAL_MESSAGE;

    /// <summary>
    /// Resets the internal counters used for Node ID (NID) allocation.
    /// This is primarily useful for unit tests to ensure deterministic behavior.
    /// </summary>
    /// <param name="folderIndex">New starting index for folders (default 1026).</param>
    /// <param name="msgIndex">New starting index for messages (default 65536).</param>
    public static void ResetSequenceCounters(uint folderIndex = 0x402, uint msgIndex = 0x10000)
    {
        // Both counters are stored as given, so the next folder or message created after this call
        // gets the given value plus one.
        Interlocked.Exchange(ref _nextFolderSequence, folderIndex);
        Interlocked.Exchange(ref _nextMessageSequence, msgIndex);
    }

    // -----------------------------------------------------------------------
    // Constructors
    // -----------------------------------------------------------------------

    /// <summary>
    /// Initializes a new instance of the <see cref="DataFolder"/> class.
    /// </summary>
    public DataFolder()
    {
        // Interlocked.Increment returns the counter after adding one, so the first folder built
        // with the default counter gets sequence 0x403 (1027), not 0x402. Its NodeId is (0x403 <<
        // 5) | 0x2 = 0x8062.
        uint seq = Interlocked.Increment(ref _nextFolderSequence);
        _nodeId = MakeFolderNid(seq);
        // EID for folders should ideally use the FID (Folder ID) 
        // For simplicity in this host, we use the NID as the ID for both.
        _entryId = MailApiEntryId.CreateString(_nodeId, Guid.Empty);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DataFolder"/> class.
    /// </summary>
    /// <param name="displayName">The display name.</param>
    /// <param name="containerClass">The container class.</param>
    public DataFolder(string displayName, string containerClass = "IPF.Note") : this()
    {
        DisplayName = displayName;
        ContainerClass = containerClass;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DataFolder"/> class with explicit identity parameters.
    /// Used by the PST read path to reconstruct folders from on-disk node IDs or EIDs.
    /// </summary>
    /// <param name="folderIndex">Folder index parsed from the EID or node id.</param>
    /// <param name="displayName">The display name.</param>
    /// <param name="containerClass">The container class.</param>
    public DataFolder(uint folderIndex, string displayName, string containerClass = "IPF.Note")
    {
        // This constructor draws no sequence; setting NodeId moves the shared folder counter past
        // the given index, so the counter never hands it out again.
        NodeId = MakeFolderNid(folderIndex);
        _entryId = MailApiEntryId.CreateString(_nodeId, Guid.Empty);
        DisplayName = displayName;
        ContainerClass = containerClass;
    }

    // -----------------------------------------------------------------------
    // MAPI properties management
    // -----------------------------------------------------------------------

    /// <summary>
    /// Sets a MAPI property on this folder.
    /// If a property with the same tag already exists it is replaced.
    /// </summary>
    /// <param name="property">The MAPI property to set.</param>
    public void SetProperty( MailApiProperty property )
    {
        if( property == null )
        {
            throw new ArgumentNullException( nameof( property ) );
        }

        // Setting a property again with the same tag replaces the old value without any error.
        _properties[ property.Tag ] = property;
    }

    /// <summary>
    /// Gets a MAPI property by its 32-bit tag (propTag = prop ID | MAPI type).
    /// </summary>
    /// <param name="tag">The property tag (PropTag) to look up.</param>
    /// <returns>The matching <see cref="MailApiProperty"/>, or <see langword="null"/> if not present.</returns>
    public MailApiProperty? GetProperty( uint tag )
    {
        return _properties.TryGetValue( tag, out var prop ) ? prop : null;
    }

    /// <summary>
    /// Removes a MAPI property by its 32-bit tag.
    /// </summary>
    /// <param name="tag">The property tag to remove.</param>
    /// <returns><see langword="true"/> if the property was found and removed; otherwise <see langword="false"/>.</returns>
    public bool RemoveProperty( uint tag )
    {
        return _properties.Remove( tag );
    }

    /// <summary>
    /// Creates a new subfolder.
    /// </summary>
    /// <param name="name">The folder name.</param>
    /// <param name="containerClass">The container class.</param>
    /// <returns>The created subfolder.</returns>
    public DataFolder AddSubFolder(string name, string containerClass = "IPF.Note")
    {
        if( string.IsNullOrWhiteSpace( name ) )
        {
            throw new ArgumentException( "Folder name cannot be empty.", nameof( name ) );
        }

        // Return existing subfolder if it already exists
        var existing = GetSubFolder(name, true);
        if (existing != null)
        {
            return existing;
        }

        var newFolder = new DataFolder(name, containerClass)
        {
            Parent = this
        };

        _subfolders.Add(newFolder);
        LastModificationTime = DateTime.UtcNow;
        return newFolder;
    }

    /// <summary>
    /// Internal method to attach an existing folder when reading from PST.
    /// </summary>
    internal void AdoptSubFolder(DataFolder? folder)
    {
        if (folder == null)
        {
            return;
        }

        // Contains compares by reference, so adopting the same instance twice is a no-op. A folder
        // that is still listed under another parent is not removed from that parent's list.
        if (!_subfolders.Contains(folder))
        {
            folder.Parent = this;
            _subfolders.Add(folder);
            LastModificationTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Adds a message to this folder.
    /// </summary>
    /// <param name="message">The message to add.</param>
    public void AddMessage( OutlookMessage message )
    {
        if( message == null )
        {
            throw new ArgumentNullException( nameof( message ) );
        }

        // Ensure message has a valid node ID assigned
        if (string.IsNullOrWhiteSpace(message.EntryId))
        {
            // The message sequence is bumped the same way, so the first generated message gets
            // sequence 0x10001. Its node ID is (0x10001 << 5) | 0x4 = 0x200024. Only messages with
            // a blank EntryId take a sequence, so a message that already has an EntryId keeps it
            // unchanged.
            uint seq = Interlocked.Increment(ref _nextMessageSequence);
            uint nid = MakeMessageNid(seq);
            message.EntryId = MailApiEntryId.CreateString(nid, Guid.Empty);
        }
        else if ((message.NodeId & 0x1F) == NID_TYPE_NORMAL_MESSAGE)
        {
            // A message id read from a file moves the counter past it, so a message added later
            // never takes the same id.
            AdvanceSequence(ref _nextMessageSequence, message.NodeId >> NID_TYPE_BITS);
        }

        _messages.Add( message );
        LastModificationTime = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Adds an item manufactured by the bridge interface to this folder.
    /// </summary>
    /// <param name="item">The item to add.</param>
    /// <returns>The EntryId of the added item.</returns>
    public string AddMapiMessageItem( IMailApiMessageItem item )
    {
        if( item == null )
        {
            throw new ArgumentNullException( nameof( item ) );
        }

        var message = item.GetUnderlyingMessage();
        AddMessage( message );
        return message.EntryId;
    }

    /// <summary>
    /// Adds multiple messages to this folder.
    /// </summary>
    /// <param name="messages">The messages to add.</param>
    public void AddMessages( IEnumerable<OutlookMessage> messages )
    {
        if( messages == null )
        {
            throw new ArgumentNullException( nameof( messages ) );
        }

        foreach( var message in messages )
        {
            AddMessage( message );
        }
    }

    /// <summary>
    /// Updates an existing message in this folder.
    /// The provided instance replaces the current one in-place.
    /// </summary>
    /// <param name="message">The updated message.</param>
    /// <returns>True if updated; otherwise false.</returns>
    public bool UpdateMessage( OutlookMessage message )
    {
        if( message == null || string.IsNullOrWhiteSpace( message.EntryId ) )
        {
            return false;
        }

        for( int i = 0; i < _messages.Count; i++ )
        {
            // The comparison ignores case and replaces only the first match. A message with no
            // match is not added.
            if( string.Equals( _messages[ i ].EntryId, message.EntryId, StringComparison.OrdinalIgnoreCase ) )
            {
                _messages[ i ] = message;
                LastModificationTime = DateTime.UtcNow;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gets a subfolder by name.
    /// </summary>
    /// <param name="name">The folder name.</param>
    /// <param name="ignoreCase">Whether to ignore case.</param>
    /// <returns>The folder or null if not found.</returns>
    public DataFolder? GetSubFolder(string name, bool ignoreCase = true)
    {
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return _subfolders.FirstOrDefault(f => string.Equals( f.DisplayName, name, comparison ) );
    }

    /// <summary>
    /// Gets a subfolder by entry id.
    /// </summary>
    /// <param name="entryId">The folder entry id.</param>
    /// <returns>The folder or null if not found.</returns>
    public DataFolder? GetSubFolderById(string entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId))
        {
            return null;
        }

        // 1. Direct string match
        var direct = _subfolders.FirstOrDefault(f => string.Equals(f.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
        if (direct != null)
        {
            return direct;
        }

        // 2. Numeric match (strip EID padding if necessary)
        if (MailApiEntryId.TryParseString(entryId, out var nid, out _))
        {
            // This fallback matches when the query's parsed node ID equals a subfolder's NodeId or
            // the ID parsed from that subfolder's EntryId. Two IDs written differently can still
            // find the same folder this way.
            return _subfolders.FirstOrDefault(f =>
            {
                if (f.NodeId == nid) return true;
                return MailApiEntryId.TryParseString(f.EntryId, out var fnid, out _) && fnid == nid;
            });
        }

        return null;
    }

    /// <summary>
    /// Gets all subfolders.
    /// </summary>
    /// <returns>Read-only list of subfolders.</returns>
    public IReadOnlyList<DataFolder> GetSubFolders()
    {
        return _subfolders.AsReadOnly();
    }

    /// <summary>
    /// Enumerates all folders recursively.
    /// </summary>
    /// <param name="recursive">Whether to recurse into subfolders.</param>
    /// <returns>Enumerable folders.</returns>
    public IEnumerable<DataFolder> EnumerateFolders(bool recursive = false)
    {
        foreach (var sub in _subfolders)
        {
            yield return sub;

            if (recursive)
            {
                foreach (var child in sub.EnumerateFolders(true))
                {
                    yield return child;
                }
            }
        }
    }

    /// <summary>
    /// Enumerates all messages recursively (if specified).
    /// </summary>
    /// <param name="recursive">Whether to recurse into subfolders.</param>
    /// <returns>Enumerable message summaries.</returns>
    public IEnumerable<MailSummary> EnumerateMessages(bool recursive = false)
    {
        foreach (var message in _messages)
        {
            var summary = new MailSummary(message)
            {
                ParentFolder = this
            };
            yield return summary;
        }

        if (recursive)
        {
            foreach (var subfolder in _subfolders)
            {
                foreach (var message in subfolder.EnumerateMessages(true))
                {
                    yield return message;
                }
            }
        }
    }

    /// <summary>
    /// Enumerates all raw messages in this folder recursively.
    /// Used internally by writers.
    /// </summary>
    /// <param name="recursive">Whether to recurse into subfolders.</param>
    /// <returns>Enumerable raw messages.</returns>
    public IEnumerable<OutlookMessage> EnumerateMessageObjects(bool recursive = false)
    {
        foreach (var message in _messages)
        {
            yield return message;
        }

        if (recursive)
        {
            foreach (var subfolder in _subfolders)
            {
                foreach (var message in subfolder.EnumerateMessageObjects(true))
                {
                    yield return message;
                }
            }
        }
    }

    /// <summary>
    /// Enumerates all messages in this folder.
    /// </summary>
    /// <returns>Enumerable messages.</returns>
    public IEnumerable<OutlookMessage> EnumerateMapiMessages()
    {
        return _messages;
    }

    /// <summary>
    /// Enumerates all messages in this folder as MailApi bridge aliases.
    /// </summary>
    /// <returns>Enumerable messages as IMailApiMessageItem.</returns>
    public IEnumerable<IMailApiMessageItem> EnumerateMapiItems()
    {
        foreach (var message in _messages)
        {
            yield return message.ToMapiMessageItem();
        }
    }

    /// <summary>
    /// Enumerates all message entry ids in this folder.
    /// </summary>
    /// <returns>Enumerable entry ids.</returns>
    public IEnumerable<string> EnumerateMessagesEntryId()
    {
        return _messages.Select(m => m.EntryId);
    }

    /// <summary>
    /// Gets all messages in this folder.
    /// </summary>
    /// <returns>Read-only list of messages.</returns>
    public IReadOnlyList<OutlookMessage> GetMessages()
    {
        return _messages.AsReadOnly();
    }

    /// <summary>
    /// Gets a message by entry ID.
    /// </summary>
    /// <param name="entryId">The message entry ID.</param>
    /// <returns>The message or null if not found.</returns>
    public OutlookMessage? GetMessage(string entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId))
        {
            return null;
        }

        // Try matching by exact string first
        var match = _messages.FirstOrDefault(m => string.Equals(m.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
        if (match != null)
        {
            return match;
        }

        // If not found, try matching by numeric value (handling EID padding)
        if (MailApiEntryId.TryParseString(entryId, out var nid, out _))
        {
            // This runs only after the exact, case-insensitive string match fails. The first
            // message whose node ID matches is returned, so duplicate IDs resolve to the one that
            // comes first in the list.
            match = _messages.FirstOrDefault(m => {
                if (m.NodeId == nid) return true;
                return MailApiEntryId.TryParseString(m.EntryId, out var mnid, out _) && mnid == nid;
            });
            if (match != null) return match;
        }

        // Also check if the requested string is a raw numeric value that matches the NodeId
        if (uint.TryParse(entryId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? entryId[2..] : entryId, 
            entryId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.Integer, 
            null, out var rawId))
        {
            return _messages.FirstOrDefault(m => {
                if (m.NodeId == rawId) return true;
                return MailApiEntryId.TryParseString(m.EntryId, out var mnid, out _) && mnid == rawId;
            });
        }

        return null;
    }

    /// <summary>
    /// Gets lightweight information about a message.
    /// </summary>
    /// <param name="entryId">The message entry ID.</param>
    /// <returns>The message summary or null.</returns>
    public MailSummary? GetMessageInfo(string entryId)
    {
        var msg = GetMessage(entryId);
        return msg == null ? null : new MailSummary(msg) { ParentFolder = this };
    }

    /// <summary>
    /// Deletes a subfolder by name.
    /// </summary>
    /// <param name="name">The subfolder name.</param>
    /// <returns>True if deleted; otherwise false.</returns>
    public bool DeleteChildFolder(string name)
    {
        var folder = GetSubFolder(name, true);
        if (folder != null)
        {
            _subfolders.Remove(folder);
            folder.Parent = null;
            LastModificationTime = DateTime.UtcNow;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Deletes any child (subfolder or message) by its entry ID or folder entry ID.
    /// </summary>
    /// <param name="entryId">The entry id to delete.</param>
    /// <returns>True if deleted; otherwise false.</returns>
    public bool DeleteChildItem(string entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId))
        {
            return false;
        }

        // Check messages; the id may be given in any form GetMessage accepts (Base64, hex, node id)
        var msg = GetMessage(entryId);
        if (msg != null)
        {
            // List.Remove uses the message's equality, which could in principle remove a different
            // instance than the one matched. The first match found is what gets removed.
            _messages.Remove(msg);
            LastModificationTime = DateTime.UtcNow;
            return true;
        }

        // Check subfolders
        var folder = GetSubFolderById(entryId);
        if (folder != null)
        {
            _subfolders.Remove(folder);
            folder.Parent = null;
            LastModificationTime = DateTime.UtcNow;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Deletes multiple children in one operation.
    /// </summary>
    /// <param name="entryIds">Entry IDs to delete.</param>
    /// <returns>Count of deleted children.</returns>
    public int DeleteChildItems(IEnumerable<string> entryIds)
    {
        if (entryIds == null)
        {
            return 0;
        }

        int deleted = 0;
        foreach (var entryId in entryIds)
        {
            // Duplicate IDs in the input count once at most, because the second delete finds
            // nothing. Null or blank IDs return false and are not counted.
            if (DeleteChildItem(entryId))
            {
                deleted++;
            }
        }

        return deleted;
    }

    /// <summary>
    /// Deletes a message object instance.
    /// </summary>
    /// <param name="message">The message object.</param>
    /// <returns>True when deleted.</returns>
    public bool DeleteMessage(OutlookMessage message)
    {
        if (message == null)
        {
            return false;
        }

        var removed = _messages.Remove(message);
        if (removed)
        {
            LastModificationTime = DateTime.UtcNow;
        }

        return removed;
    }

    /// <summary>
    /// Deletes a message by entry ID.
    /// </summary>
    /// <param name="entryId">The message entry ID.</param>
    /// <returns>True if deleted; otherwise false.</returns>
    public bool DeleteMessage(string entryId)
    {
        return DeleteChildItem(entryId);
    }

    /// <summary>
    /// Moves a message to another folder.
    /// </summary>
    /// <param name="message">The message to move.</param>
    /// <param name="destination">The destination folder.</param>
    /// <returns>True if moved; otherwise false.</returns>
    public bool MoveMessage(OutlookMessage message, DataFolder destination)
    {
        if (message == null || destination == null)
        {
            return false;
        }

        // The message has to be in this folder's own list; otherwise nothing moves and the
        // destination is left untouched. The message keeps its EntryId, since AddMessage only
        // fills in a blank one.
        if (!_messages.Remove(message))
        {
            return false;
        }

        destination.AddMessage(message);
        LastModificationTime = DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// Copies a message to another folder.
    /// </summary>
    /// <param name="message">The message to copy.</param>
    /// <param name="destination">The destination folder.</param>
    /// <returns>The copied message.</returns>
    public OutlookMessage CopyMessage(OutlookMessage message, DataFolder destination)
    {
        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        if (destination == null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        var copy = message.Clone();
        // The EntryId is cleared so that AddMessage assigns a fresh message node ID. Without this,
        // the copy would share the original's ID, and lookups by ID would hit whichever of the two
        // comes first.
        copy.EntryId = string.Empty; // Regenerate EntryId
        destination.AddMessage(copy);
        return copy;
    }

    /// <summary>
    /// Merges another folder into this one.
    /// </summary>
    /// <param name="sourceFolder">The folder to merge.</param>
    public void MergeWith(DataFolder sourceFolder)
    {
        // Merging a folder into itself is skipped because enumerating its own read-only message
        // list while AddMessage grows it would throw. A null source is ignored here, while the
        // overload that takes recursive throws on null.
        if (sourceFolder == null || sourceFolder == this)
        {
            return;
        }

        // Copy messages
        foreach (var message in sourceFolder.GetMessages())
        {
            // Clones are added, so the source keeps its messages. Whether a clone keeps the
            // source's EntryId depends on Clone. If it does, AddMessage keeps that ID and the two
            // folders then share it.
            AddMessage(message.Clone());
        }

        // Copy/Merge subfolders
        foreach (var sourceSub in sourceFolder.GetSubFolders())
        {
            // Subfolders are matched by display name, ignoring case. A missing one is created with
            // the source's container class, and an existing one keeps its own container class.
            var existingSub = GetSubFolder(sourceSub.DisplayName);
            if (existingSub == null)
            {
                existingSub = AddSubFolder(sourceSub.DisplayName, sourceSub.ContainerClass);
            }
            existingSub.MergeWith(sourceSub);
        }

        LastModificationTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Retrieves the full logical path from the PST root.
    /// </summary>
    /// <returns>The full path (e.g. "/Inbox/Attachments").</returns>
    public string RetrieveFullPath()
    {
        var stack = new Stack<string>();
        var current = this;
        // The walk goes up to the root, so the root's own DisplayName is the first segment. An
        // unnamed root yields a leading "/", as in "/Inbox/Attachments". A cycle in the Parent
        // links would loop forever.
        while (current != null)
        {
            stack.Push(current.DisplayName);
            current = current.Parent;
        }
        return string.Join("/", stack);
    }

    /// <summary>
    /// Adds a physical file as an attachment to this folder.
    /// In PST viewer context, we usually wrap files into messages for indexing.
    /// </summary>
    /// <param name="filePath">The physical path.</param>
    /// <param name="messageClass">Message class for the wrapper.</param>
    /// <returns>The wrapper message.</returns>
    public OutlookMessage AddFile(string filePath, string messageClass = "IPM.Note")
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("The source file was not found.", filePath);
        }

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        var fileName = Path.GetFileName(filePath);
        
        OutlookMessage message;

        // Check if it's a compound file (MSG)
        if (OutlookMessage.IsMsgFormat(filePath) || extension == ".msg")
        {
            message = Msg.MsgReader.FromFile(filePath);
            // Ensure message class is set if provided and not already specific
            if (!string.IsNullOrEmpty(messageClass) && messageClass != "IPM.Note") // Default check
            {
                message.MessageClass = messageClass;
            }
        }
        else if (extension == ".eml")
        {
            // Parse EML
            message = OutlookMessage.FromEml(File.ReadAllText(filePath));
            // Ensure message class is set if provided
            if (!string.IsNullOrEmpty(messageClass) && messageClass != "IPM.Note")
            {
                message.MessageClass = messageClass;
            }
        }
        else
        {
            // Wrap generic file
            var content = File.ReadAllBytes(filePath);
            // A file that is neither MSG nor EML becomes a note with the file attached as bytes.
            // The whole file is read into memory.
            message = new OutlookMessage("Ixsazo.Mail", "Ixsazo.Mail@PST", fileName, $"Content of {fileName}")
            {
                MessageClass = messageClass
            };
            
            message.Attachments.Add(new MailApiAttachment(fileName, content));
        }
        
        AddMessage(message);
        return message;
    }

    /// <summary>
    /// Adds an MBOX file to this folder, converting all messages to
    /// <see cref="OutlookMessage"/> objects. This method enables importing
    /// MBOX (Unix mailbox) files into PST folders.
    /// </summary>
    /// <remarks>
    /// Parameter type: mboxFilePath
    /// Data type: string
    /// Accepts values: Any valid .mbox file path
    /// Default value: None (required)
    /// Remarks: The file must exist. Each message in the MBOX is converted to an OutlookMessage and added to this folder.
    /// 
    /// Parameter type: onProgress
    /// Data type: Action&lt;int, string&gt;
    /// Accepts values: A callback delegate accepting the current message index (int) and subject (string)
    /// Default value: null
    /// Remarks: Optional progress callback invoked for each message as it is added.
    /// </remarks>
    /// <param name="mboxFilePath">Path to the source MBOX file.</param>
    /// <param name="onProgress">Optional callback invoked after each message is added.</param>
    /// <returns>The number of messages successfully imported.</returns>
    /// <exception cref="FileNotFoundException">The specified MBOX file does not exist.</exception>
    /// <exception cref="IOException">An I/O error occurs reading the file.</exception>
    /// <seealso cref="AddMbox(Stream, Action{int, string}?)"/>
    /// <seealso cref="ExportToMbox(string, Action{int, string}?)"/>
    /// <example>
    /// <code>
    /// var folder = new DataFolder("Inbox");
    /// int count = folder.AddMbox(@"C:\Exports\messages.mbox");
    /// Console.WriteLine($"Imported {count} messages from MBOX.");
    ///
    /// // With progress callback
    /// folder.AddMbox(@"C:\Exports\messages.mbox",
    ///     onProgress: (i, subj) => Console.WriteLine($"  [{i}] {subj}"));
    /// </code>
    /// </example>
    public int AddMbox(string mboxFilePath, Action<int, string>? onProgress = null)
    {
        if (!File.Exists(mboxFilePath))
        {
            throw new FileNotFoundException("The MBOX file was not found.", mboxFilePath);
        }

        // Counting starts at one for the first callback, and the progress callback receives the
        // number added so far. If the reader throws partway through, the messages already added
        // stay in the folder.
        using var reader = Archives.MboxReader.OpenFile(mboxFilePath, null);
        int count = 0;
        foreach (var message in reader.ReadMessages())
        {
            AddMessage(message);
            count++;
            onProgress?.Invoke(count, message.Subject);
        }

        LastModificationTime = DateTime.UtcNow;
        return count;
    }

    // -----------------------------------------------------------------------
    // Stream overloads
    // -----------------------------------------------------------------------

    /// <summary>
    /// Adds MBOX messages from a stream to this folder.
    /// </summary>
    /// <param name="mboxStream">
    /// Readable stream containing the MBOX data. The stream is left open.
    /// </param>
    /// <param name="onProgress">
    /// Optional per-message callback: <c>(1-based index, message subject)</c>.
    /// </param>
    /// <returns>Total number of messages successfully added.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="mboxStream"/> is <c>null</c>.</exception>
    /// <seealso cref="AddMbox(string, Action{int, string}?)"/>
    public int AddMbox(Stream mboxStream, Action<int, string>? onProgress = null)
    {
        if (mboxStream == null)
        {
            throw new ArgumentNullException(nameof(mboxStream));
        }

        // The leaveOpen flag keeps the caller's stream open after the reader is disposed.
        using var reader = Archives.MboxReader.OpenWithLeaveOpen(mboxStream, true);
        int count = 0;
        foreach (var message in reader.ReadMessages())
        {
            AddMessage(message);
            count++;
            onProgress?.Invoke(count, message.Subject);
        }

        LastModificationTime = DateTime.UtcNow;
        return count;
    }

    /// <summary>
    /// Exports all messages in this folder to an MBOX file.
    /// </summary>
    /// <param name="mboxFilePath">
    /// Destination path for the MBOX file. The parent directory is created
    /// if needed.
    /// </param>
    /// <param name="onProgress">
    /// Optional per-message callback: <c>(1-based index, message subject)</c>.
    /// </param>
    /// <returns>Total number of messages exported.</returns>
    /// <exception cref="IOException">The file cannot be created or written.</exception>
    /// <seealso cref="ExportToMbox(Stream, Action{int, string}?)"/>
    public int ExportToMbox(string mboxFilePath, Action<int, string>? onProgress = null)
    {
        // GetDirectoryName returns an empty string or null for a bare file name or a root path.
        // Directory creation is skipped in that case so that CreateDirectory is not called with an
        // empty argument.
        var dir = Path.GetDirectoryName(mboxFilePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        using var writer = new Mbox.MboxStorageWriter(mboxFilePath);
        int count = 0;
        // Only this folder's messages are exported; subfolders are not.
        foreach (var message in GetMessages())
        {
            writer.WriteMessage(message);
            count++;
            onProgress?.Invoke(count, message.Subject);
        }

        return count;
    }

    /// <summary>
    /// Exports all messages in this folder to an already-open MBOX stream.
    /// </summary>
    /// <param name="mboxStream">
    /// Writable stream to receive the MBOX data.  The stream is <em>not</em>
    /// disposed — the caller retains ownership.
    /// </param>
    /// <param name="onProgress">
    /// Optional per-message callback: <c>(1-based index, message subject)</c>.
    /// </param>
    /// <returns>Total number of messages exported.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="mboxStream"/> is <c>null</c>.</exception>
    /// <seealso cref="ExportToMbox(string, Action{int, string}?)"/>
    public int ExportToMbox(Stream mboxStream, Action<int, string>? onProgress = null)
    {
        if (mboxStream == null)
        {
            throw new ArgumentNullException(nameof(mboxStream));
        }

        // Passing true lets the writer be disposed without closing the caller's stream.
        using var writer = new Mbox.MboxStorageWriter(mboxStream, true);
        int count = 0;
        foreach (var message in GetMessages())
        {
            writer.WriteMessage(message);
            count++;
            onProgress?.Invoke(count, message.Subject);
        }

        return count;
    }

    /// <summary>
    /// Moves all messages from this folder to another folder.
    /// </summary>
    /// <param name="destination">The destination folder.</param>
    public void MoveContents(DataFolder destination)
    {
        if (destination == null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        if (destination == this)
        {
            return;
        }

        // The list is snapshotted because the loop removes items from _messages, and removing from
        // a List while enumerating it throws. Each message is added to the destination before it
        // is removed here, and AddMessage keeps any EntryId the message already has.
        var messagesToMove = _messages.ToList(); // Snapshot as message objects
        foreach (var message in messagesToMove)
        {
            destination.AddMessage(message);
            _messages.Remove(message);
        }

        LastModificationTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Moves all subfolders from this folder to another folder.
    /// </summary>
    /// <param name="destination">The destination folder.</param>
    public void MoveSubfolders(DataFolder destination)
    {
        if (destination == null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        if (destination == this)
        {
            return;
        }

        // This is a snapshot for the same reason as above. AdoptSubFolder sets Parent to the
        // destination, so a moved folder's path follows its new parent. The destination may end up
        // with two subfolders of the same name, because adopting does not check names the way
        // AddSubFolder does.
        var subsToMove = _subfolders.ToList();
        foreach (var folder in subsToMove)
        {
            // The folder is removed here before it is adopted. AdoptSubFolder skips folders
            // already in the destination's list, and in that case the folder is only detached from
            // this one.
            _subfolders.Remove(folder);
            destination.AdoptSubFolder(folder);
        }

        LastModificationTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the display name of the folder.
    /// </summary>
    /// <param name="newName">The new name.</param>
    public void ChangeDisplayName(string newName)
    {
        if (string.IsNullOrWhiteSpace(newName))
        {
            throw new ArgumentException("Display name cannot be empty.", nameof(newName));
        }

        DisplayName = newName;
        LastModificationTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the container class of the folder.
    /// </summary>
    /// <param name="newContainerClass">The new container class.</param>
    public void ChangeContainerClass(string newContainerClass)
    {
        if (string.IsNullOrWhiteSpace(newContainerClass))
        {
            throw new ArgumentException("Container class cannot be empty.", nameof(newContainerClass));
        }

        ContainerClass = newContainerClass;
        LastModificationTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the read status of all messages in this folder.
    /// </summary>
    /// <param name="isRead">True to mark all as read; otherwise false.</param>
    public void SetReadStatus(bool isRead)
    {
        foreach (var message in _messages)
        {
            if (isRead)
            {
                message.Flags |= MailApiMessageFlags.Read;
            }
            else
            {
                message.Flags &= ~MailApiMessageFlags.Read;
            }
        }

        LastModificationTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Gets messages matching a query.
    /// </summary>
    /// <param name="query">The query.</param>
    /// <returns>Filtered messages.</returns>
    public IEnumerable<OutlookMessage> GetContents(Query.MailQuery query)
    {
        if (query == null)
        {
            throw new ArgumentNullException(nameof(query));
        }

        return _messages.Where(query.Match);
    }

    /// <summary>
    /// Gets the table of contents (messages in folder).
    /// </summary>
    /// <returns>List of contents.</returns>
    public IReadOnlyList<OutlookMessage> GetContents()
    {
        return GetMessages();
    }

    /// <summary>
    /// Merges another folder into this one.
    /// </summary>
    /// <param name="sourceFolder">Source folder.</param>
    /// <param name="recursive">Whether to merge subfolders.</param>
    public void MergeWith(DataFolder sourceFolder, bool recursive = true)
    {
        if (sourceFolder == null)
        {
            throw new ArgumentNullException(nameof(sourceFolder));
        }

        // Copy messages
        foreach (var message in sourceFolder.GetMessages())
        {
            // This version clones through DataFileSplitter instead of message.Clone. It does not
            // touch LastModificationTime itself, but each AddMessage updates it.
            var clone = Operations.DataFileSplitter.CloneMessage(message);
            AddMessage(clone);
        }

        // Copy folders
        if (recursive)
        {
            foreach (var subfolder in sourceFolder.GetSubFolders())
            {
                var existingSubfolder = GetSubFolder(subfolder.DisplayName);
                if (existingSubfolder == null)
                {
                    existingSubfolder = AddSubFolder(subfolder.DisplayName, subfolder.ContainerClass);
                }
                existingSubfolder.MergeWith(subfolder, true);
            }
        }
    }

    /// <summary>
    /// Returns all calendar items in this folder as a <see cref="MailApiCalendarCollection"/>.
    /// </summary>
    /// <param name="recursive">Whether to traverse subfolders.</param>
    /// <returns>A collection of MailApiCalendar objects.</returns>
    public MailApiCalendarCollection GetCalendarItems(bool recursive = false)
    {
        var collection = new MailApiCalendarCollection();
        CollectCalendars(this, collection, recursive);
        return collection;
    }

    private static void CollectCalendars(DataFolder folder, MailApiCalendarCollection col, bool recursive)
    {
        foreach (var msg in folder.GetMessages())
        {
            // Only process IPM.Appointment items
            var appt = msg.ToMapiMessageItem() as MailApiCalendar;
            if (appt == null)
            {
                // If it's not recognized by ToMapiMessageItem as Appt, try to build one from the message
                if (msg.MessageClass.StartsWith(CommonStrings.msg_Appointment, StringComparison.OrdinalIgnoreCase) ||
                    msg.MessageClass.StartsWith(CommonStrings.msg_Event, StringComparison.OrdinalIgnoreCase) ||
                    folder.DisplayName.Equals(CommonStrings.type_Calendar, StringComparison.OrdinalIgnoreCase))
                {
                    appt = new MailApiCalendar(msg);
                }
            }

            if (appt != null)
            {
                col.Add(appt);
            }
        }

        if (recursive)
        {
            foreach (var sub in folder.GetSubFolders())
            {
                CollectCalendars(sub, col, true);
            }
        }
    }

    /// <summary>Saves all calendar items found in this folder as an iCalendar (.ics) file at <paramref name="filePath"/>.</summary>
    public void SaveAsIcs(string filePath, bool recursive = false)
    {
        GetCalendarItems(recursive).Save(filePath);
    }

    /// <summary>
    /// Returns all contact items in this folder as a <see cref="MailApiContactCollection"/>.
    /// </summary>
    /// <param name="recursive">Whether to traverse subfolders.</param>
    /// <returns>A collection of MailApiContact objects.</returns>
    public MailApiContactCollection GetContactItems(bool recursive = false)
    {
        var collection = new MailApiContactCollection();
        CollectContacts(this, collection, recursive);
        return collection;
    }

    private static void CollectContacts(DataFolder folder, MailApiContactCollection col, bool recursive)
    {
        foreach (var msg in folder.GetMessages())
        {
            // Check for contact classes
            var contact = msg.ToMapiMessageItem() as MailApiContact;
            if (contact == null)
            {
                // If it's not recognized by ToMapiMessageItem as Contact, try to build one
                if (msg.MessageClass.StartsWith(CommonStrings.msg_Contact, StringComparison.OrdinalIgnoreCase) ||
                    msg.MessageClass.StartsWith(CommonStrings.msg_DistList, StringComparison.OrdinalIgnoreCase) ||
                    (folder.ContainerClass != null && folder.ContainerClass.Equals(CommonStrings.type_Contact, StringComparison.OrdinalIgnoreCase)) ||
                    folder.DisplayName.IndexOf(CommonStrings.type_Contact, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    contact = new MailApiContact(msg);
                }
            }

            if (contact != null)
            {
                col.Add(contact);
            }
        }

        if (recursive)
        {
            foreach (var sub in folder.GetSubFolders())
            {
                CollectContacts(sub, col, true);
            }
        }
    }

    /// <summary>Saves all contact items found in this folder as a vCard (.vcf) file at <paramref name="filePath"/>.</summary>
    public void SaveAsVcf(string filePath, bool recursive = false)
    {
        GetContactItems(recursive).Save(filePath);
    }

    /// <summary>
    /// Returns a brief human-readable summary of this folder, useful for debugging and
    /// REPL inspection inside an IDE watch window or the PST console viewer.
    /// <para>
    /// Example output:
    /// <c>DataFolder(DisplayName="Inbox", ContainerClass="IPF.Note", Subfolders=3, Messages=47)</c>
    /// </para>
    /// </summary>
    public override string ToString()
        => $"DataFolder(DisplayName=\"{DisplayName}\", ContainerClass=\"{ContainerClass}\", " +
           $"Subfolders={_subfolders.Count}, Messages={_messages.Count})";
}
