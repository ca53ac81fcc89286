using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Olm;

// -----------------------------------------------------------------------
// Data models
// -----------------------------------------------------------------------

/// <summary>Represents a category color entry in an OLM archive.</summary>
public class OlmItemCategory
{
    /// <summary>Human-readable name of the category.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Named color code, e.g. "preset0", "preset7".</summary>
    public string Color { get; set; } = string.Empty;

    public OlmItemCategory() { }

    public OlmItemCategory(string name, string color)
    {
        Name = name;
        Color = color;
    }

    public override string ToString() => $"CategoryEntry [Name={Name}, Color={Color}]";
}

/// <summary>
/// Lightweight metadata for a single message — without loading the full body.
/// Returned when listing folder contents; load the full message separately on demand.
/// </summary>
public class OlmMessageSummary
{
    /// <summary>Unique entry id of the message.</summary>
    public string EntryId { get; set; } = string.Empty;

    /// <summary>Subject.</summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>Sender's email address.</summary>
    public string SenderAddress { get; set; } = string.Empty;

    /// <summary>Sender's display name.</summary>
    public string SenderName { get; set; } = string.Empty;

    /// <summary>
    /// Date the message was sent or received; null when the archive gave none.
    /// </summary>
    public DateTime? Date { get; set; }

    /// <summary>Date the message was modified.</summary>
    public DateTime? ModifiedDate { get; set; }

    /// <summary>Outlook message class (IPM.Note, IPM.Contact, etc).</summary>
    public string MessageClass { get; set; } = "IPM.Note";

    /// <summary>True when the message has one or more attachments.</summary>
    public bool HasAttachments { get; set; }

    /// <summary>Path inside the ZIP where the full message XML lives.</summary>
    public string ZipEntryPath { get; set; } = string.Empty;

    /// <summary>Full Folder Path
    /// </summary>
    public string FolderPath { get; set; } = string.Empty;   
    
    /// <summary>
    /// The closing bracket is absent from this text; ToString output is for display only.
    /// </summary>
    public override string ToString() =>
        $"MessageSummary [EntryId={EntryId}, Subject={Subject}, Sender={SenderAddress}, HasAttachments={HasAttachments}";
}

// -----------------------------------------------------------------------
// OlmFolder — in-memory tree node for a mailbox folder
// -----------------------------------------------------------------------

/// <summary>
/// Represents a single mail folder read from an OLM archive.
/// Carries message summaries (metadata only) — load full messages via
/// <see cref="OlmArchive"/> using the <see cref="OlmMessageSummary.ZipEntryPath"/>.
/// </summary>
public class OlmFolder
{
    /// <summary>Back-reference to the parent archive — set by the parser.</summary>
    internal OlmArchive? Archive { get; set; }

    /// <summary>Display name of the folder.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Full logical path from the mailbox root, e.g. "&lt;your keychain&gt;/Archive/2026/Q1" or "&gt;fSent Items".
    /// </summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>Parent folder. Root folders have no parent.</summary>
    public OlmFolder? Parent { get; internal set; }

    /// <summary>Direct child folders.</summary>
    public IReadOnlyList<OlmFolder> SubFolders => _subFolders;

    /// <summary>
    /// Summaries of messages directly in this folder.
    /// No bodies or attachments are loaded at this point.
    /// </summary>
    public IReadOnlyList<OlmMessageSummary> Messages => _messages;

    /// <summary>Number of messages in this folder (not including sub-folders).</summary>
    public int MessageCount => _messages.Count;

    /// <summary>True when this folder has messages.</summary>
    public bool HasMessages => _messages.Count > 0;
    /// <summary>
    /// True when at least one direct child folder exists.
    /// </summary>
    public bool HasSubFolders => _subFolders.Count > 0;

    private readonly List<OlmFolder> _subFolders = new();
    private readonly List<OlmMessageSummary> _messages = new();

    public OlmFolder() { }

    public OlmFolder(string name, string path = "")
    {
        Name = name;
        // An empty or null path falls back to the name, so a root folder built as new
        // OlmFolder("Inbox") gets Path "Inbox".
        Path = string.IsNullOrEmpty(path) ? name : path;
    }
    
    // -------------------------------------------------------------------
    // Tree helpers
    // -------------------------------------------------------------------

    /// <summary>Add a sub-folder, automatically setting its <see cref="Parent"/>.</summary>
    public void AddSubFolder(OlmFolder folder)
    {
        if (folder == null) throw new ArgumentNullException(nameof(folder));
        // Parent and Archive are overwritten, so adding a folder already under another parent
        // re-points it here while it also stays in the old parent's list.
        folder.Parent  = this;
        // Archive is copied at the time of the call; a child added before this folder's Archive is
        // set keeps a null Archive and yields no full messages.
        folder.Archive = Archive;   // propagate archive back-reference
        _subFolders.Add(folder);
    }

    /// <summary>Add a message summary to this folder.</summary>
    public void AddMessageInfo(OlmMessageSummary messageInfo)
    {
        if (messageInfo == null) throw new ArgumentNullException(nameof(messageInfo));
        _messages.Add(messageInfo);
    }

    /// <summary>Find a direct child folder by name (case-insensitive by default).</summary>
    public OlmFolder? GetSubFolder(string name, bool ignoreCase = true) =>
        _subFolders.FirstOrDefault(f =>
            string.Equals(f.Name, name,
                ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

    /// <summary>
    /// Enumerates the message summaries directly in this folder.
    /// </summary>
    public IEnumerable<OlmMessageSummary> EnumerateMessages()
    {
        // Returns the live backing list typed as an enumerable; adding messages while iterating it
        // throws.
        return _messages;
    }

    /// <summary>
    /// Enumerates all full <see cref="OutlookMessage"/> objects in this folder (not sub-folders).
    /// Reads and decompresses message XML on demand — suitable for migration streaming.
    /// </summary>
    public IEnumerable<OutlookMessage> EnumerateMapiMessages()
    {
        // Without an archive the enumeration is empty rather than throwing.
        if (Archive == null) yield break;
        foreach (var summary in _messages)
        {
            // Summaries that fail to load come back null and are skipped, so the sequence can be
            // shorter than MessageCount.
            var msg = Archive.ExtractMapiMessage(summary);
            if (msg != null) yield return msg;
        }
    }

    /// <summary>
    /// Recursively enumerates this folder and all descendants (depth-first).
    /// </summary>
    public IEnumerable<OlmFolder> EnumerateFolders(bool recursive = true)
    {
        // Pre-order: the folder itself comes before its children, and with recursive false only
        // this folder is returned.
        yield return this;
        if (recursive)
            foreach (var child in _subFolders)
                foreach (var f in child.EnumerateFolders(true))
                    yield return f;
    }

    /// <summary>
    /// Counts here are direct counts only, not including descendants.
    /// </summary>
    public override string ToString() =>
        $"Folder \"{Name}\" [Path={Path}, Messages={MessageCount}, SubFolders={SubFolders.Count}";
}
