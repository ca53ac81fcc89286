using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Archives;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.Conversion;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Operations;
using Ixsazo.Mail.Query;

namespace Ixsazo.Mail.DataFile;

/// <summary>
/// OutlookDataFile is the root object representing a complete PST or OST file.
/// It manages the file as a whole: opening/closing, reading the
/// header, enumerating folders, and saving in one or another format.
/// </summary>
public class OutlookDataFile : IDisposable
{
    private readonly PstFileCodec codec = new();
    private Stream dataStream;
    private string filePath;
    private bool writable = true;
    bool disposed;

    /// <summary>Gets the physical file path, if opened from a file.</summary>
    public string FilePath => filePath;

    /// <summary>Gets the physical file format (PST or OST).</summary>
    public FileFormat Format => codec.Format;

    /// <summary>Gets the file format version.</summary>
    public FileFormatVersion Version => codec.FormatVersion;

    /// <summary>Gets a value indicating whether the file was opened writable and its stream can be written to.</summary>
    public bool CanWrite => writable && (dataStream?.CanWrite ?? false);

    /// <summary>Gets a value indicating whether the file is a unicode file.</summary>
    public bool IsUnicode => Version is not FileFormatVersion.Ansi and not FileFormatVersion.AnsiOst and >= FileFormatVersion.Office2003;

    /// <summary>Gets or sets the encryption type of the messages inside the file.</summary>
    public PstEncryptionType Encryption
    {
        get => codec.EncryptionType;
        set => codec.EncryptionType = value;
    }

    /// <summary>Gets the root folder of the file (IPM_SUBTREE).</summary>
    public DataFolder RootFolder { get; private set; }

    /// <summary>Gets the store metadata for user properties.</summary>
    public MessageStore Store { get; private set; }

    protected OutlookDataFile(Stream stream, string filePath = null)
    {
        this.dataStream = stream ?? throw new ArgumentNullException(nameof(stream));
        this.filePath = filePath;
        this.RootFolder = new DataFolder("Mailbox - Primary", KnownContainerClasses.Note)
        {
            NodeId = (uint)NodeIds.Subtree,
        };

        // The root entry ID is built from the store GUID the codec holds at construction.
        // LoadFromStream later replaces RootFolder with the folder read from the file, so this
        // root only survives for newly created files.
        this.RootFolder.EntryId = MailApiEntryId.CreateString(this.RootFolder.NodeId, this.codec.StoreGuid);

        this.Store = new MessageStore(this);
    }

    /// <summary>Creates a new PST file at the given path with default settings (Unicode file).</summary>
    public static OutlookDataFile Create(string filePath, FileFormatVersion version = FileFormatVersion.Unicode, FileFormat format = FileFormat.Pst)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException($"{nameof(filePath)} can not be empty", nameof(filePath));
        }

        // FileMode.Create truncates any existing file. FileShare.None keeps other handles out
        // while this object owns the file.
        var stream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);

        var file = new OutlookDataFile(stream, filePath);

        file.codec.FormatVersion = version;
        // OST is chosen if either the argument asks for it or the path ends in ".ost", compared
        // case-insensitively. For example, Create("a.OST", format: FileFormat.Pst) still produces
        // an OST.
        if (format == FileFormat.Ost || filePath.EndsWith(".ost", StringComparison.OrdinalIgnoreCase))
        {
            file.codec.Format = FileFormat.Ost;
        }
        else
        {
            file.codec.Format = FileFormat.Pst;
        }

        // The default folders are created and written immediately, so a newly created file is
        // complete on disk before it is returned.
        file.CreateDefaultFolders();
        file.Save();

        return file;
    }

    /// <summary>Creates a new PST in an existing (writable) stream.</summary>
    public static OutlookDataFile Create(Stream stream, FileFormatVersion version = FileFormatVersion.Unicode, FileFormat format = FileFormat.Pst)
    {
        if (stream is null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        if (!stream.CanRead || !stream.CanWrite)
        {
            throw new ArgumentException("The stream must be both readable and writable", nameof(stream));
        }

        // Unlike the path overload, the format here comes only from the argument, because a stream
        // has no extension to inspect.
        var file = new OutlookDataFile(stream);
        file.codec.FormatVersion = version;
        file.codec.Format = format;

        file.CreateDefaultFolders();
        file.Save();

        return file;
    }

    /// <summary>Creates a new OST file at the given path (Unicode file).</summary>
    public static OutlookDataFile CreateOst(string filePath, FileFormatVersion version = FileFormatVersion.Unicode)
    {
        return Create(filePath, version, FileFormat.Ost);
    }

    /// <summary>Creates a new OST file in an existing (writable) stream.</summary>
    public static OutlookDataFile CreateOst(Stream stream, FileFormatVersion version = FileFormatVersion.Unicode)
    {
        return Create(stream, version, FileFormat.Ost);
    }

    /// <summary>
    /// Opens a PST/OST file from a file path.
    /// </summary>
    public static OutlookDataFile FromFile(string filePath, bool writable = true)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("The specified file does not exist", filePath);
        }

        var access = writable ? FileAccess.ReadWrite : FileAccess.Read;
        // FileShare.ReadWrite lets other processes keep the file open while it is read here. When
        // writable is false, CanWrite is false, so Dispose will not save.
        var stream = new FileStream(filePath, FileMode.Open, access, FileShare.ReadWrite);
        var file = new OutlookDataFile(stream, filePath);
        
        // Loading runs before the extension check, so the check below overrides whatever format
        // the header reported.
        file.LoadFromStream();
        
        // If the extension tells us it's an OST, make sure our format reflects it
        if (filePath.EndsWith(".ost", StringComparison.OrdinalIgnoreCase))
        {
            file.codec.Format = FileFormat.Ost;
        }
        
        return file;
    }

    /// <summary>
    /// Opens a file from a stream.
    /// </summary>
    public static OutlookDataFile FromStream(Stream stream, bool writable = true)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        var file = new OutlookDataFile(stream) { writable = writable };
        file.LoadFromStream();
        return file;
    }

    /// <summary>
    /// Converts an MBOX file to a newly created PST or OST.
    /// </summary>
    /// <param name="mboxPath">The path to the .mbox file.</param>
    /// <param name="pstPath">The path where the .pst/.ost will be saved.</param>
    /// <param name="options">Optional conversion options.</param>
    /// <returns>The newly opened and saved DataFile.</returns>
    public static OutlookDataFile FromMbox(string mboxPath, string pstPath, MboxToPstOptions options = null)
    {
        // Any existing target is removed first, so conversion always starts from a freshly created
        // file with only the default folders.
        if (File.Exists(pstPath))
        {
            File.Delete(pstPath);
        }

        // FileFormat.Pst is passed, but Create still switches to OST when pstPath ends in ".ost".
        // The version defaults to Unicode when no options are given.
        var pst = Create(pstPath, options?.Version ?? FileFormatVersion.Unicode, FileFormat.Pst);
        MboxToPstConverter.Convert(pst, mboxPath, options);

        return pst;
    }

    /// <summary>
    /// Converts an OLM file to a newly created PST or OST.
    /// </summary>
    /// <param name="olmPath">The path to the .olm file.</param>
    /// <param name="pstPath">The path where the .pst/.ost will be saved.</param>
    /// <param name="options">Optional conversion options.</param>
    /// <returns>The newly opened and saved DataFile.</returns>
    public static OutlookDataFile FromOlm(string olmPath, string pstPath, OlmToPstOptions options = null)
    {
        if (File.Exists(pstPath))
        {
            File.Delete(pstPath);
        }

        var pst = Create(pstPath, options?.Version ?? FileFormatVersion.Unicode, FileFormat.Pst);
        OlmToPstConverter.Convert(pst, olmPath, options);

        return pst;
    }

    /// <summary>
    /// Gets a well-known folder (DataFolder) by its standard type.
    /// If the folder does not exist in the PST, it returns null or creates it (depending on <paramref name="createIfNotExist"/>).
    /// </summary>
    public DataFolder GetPredefinedFolder(StandardFolder standardFolder, bool createIfNotExist = true)
    {
        // The folder is searched by its standard display name.

        string standardName = standardFolder switch
        {
            StandardFolder.Inbox => KnownFolderNames.Inbox,
            StandardFolder.SentItems => KnownFolderNames.SentItems,
            StandardFolder.DeletedItems => KnownFolderNames.DeletedItems,
            StandardFolder.Drafts => KnownFolderNames.Drafts,
            StandardFolder.Outbox => KnownFolderNames.Outbox,
            StandardFolder.JunkEmail => KnownFolderNames.JunkEmail,
            StandardFolder.Calendar => KnownFolderNames.Calendar,
            StandardFolder.Contacts => KnownFolderNames.Contacts,
            StandardFolder.Tasks => KnownFolderNames.Tasks,
            StandardFolder.Notes => KnownFolderNames.Notes,
            StandardFolder.Journal => KnownFolderNames.Journal,
            _ => standardFolder.ToString(),
        };

        // Only these five folder types get a specialised container class. Every other standard
        // folder, including mail folders, uses the Note class.
        string containerClass = standardFolder switch
        {
            StandardFolder.Calendar => KnownContainerClasses.Appointment,
            StandardFolder.Contacts => KnownContainerClasses.Contact,
            StandardFolder.Tasks => KnownContainerClasses.Task,
            StandardFolder.Notes => KnownContainerClasses.StickyNote,
            StandardFolder.Journal => KnownContainerClasses.Journal,
            _ => KnownContainerClasses.Note,
        };


        // The direct child is tried first. Only if that fails is the whole tree searched, and the
        // first display-name match at any depth is taken.
        var folder = RootFolder.GetSubFolder(standardName, true);
        if (folder == null)
        {
            folder = RootFolder.EnumerateFolders(true).FirstOrDefault(f => string.Equals(f.DisplayName, standardName, StringComparison.OrdinalIgnoreCase));
        }

        if (folder == null && createIfNotExist)
        {
            // New standard folders go under an "Mailbox - Archive" child if one exists, otherwise
            // under "Mailbox - Primary", and otherwise directly under the root.
            var msgStore = RootFolder.GetSubFolder("Mailbox - Archive", true) ??
                           RootFolder.GetSubFolder("Mailbox - Primary", true) ??
                           RootFolder;

            folder = msgStore.AddSubFolder(standardName, containerClass);
        }

        return folder;
    }

    /// <summary>
    /// Alias for GetPredefinedFolder (creates if not exist by default).
    /// </summary>
    public DataFolder CreatePredefinedFolder(StandardFolder standardFolder)
    {
        return GetPredefinedFolder(standardFolder, true);
    }

    /// <summary>
    /// Gets a specific folder by its ID (nID or Entry ID bytes).
    /// </summary>
    public DataFolder GetFolderById(string entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId))
        {
            return null;
        }

        // Lookup order matters, and the first hit wins. The order is: exact entry ID, then node ID
        // parsed from an entry ID, then a decimal or hex node number, then display name, then the
        // last segment of a path. A string that fits several forms resolves by the earliest rule.
        if (string.Equals(RootFolder.EntryId, entryId, StringComparison.OrdinalIgnoreCase))
        {
            return RootFolder;
        }

        // The tree is enumerated once and reused by every fallback below.
        var allFolders = RootFolder.EnumerateFolders(true).ToList();
        var exact = allFolders.FirstOrDefault(f => string.Equals(f.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            return exact;
        }

        // The root is checked separately because the list from EnumerateFolders does not contain
        // it.
        if (MailApiEntryId.TryParseString(entryId, out var requestedNid, out _))
        {
            if (RootFolder.NodeId == requestedNid) return RootFolder;
            
            // A folder matches either on its stored NodeId or on the node ID encoded in its own
            // entry ID.
            var folder = allFolders.FirstOrDefault(f =>
                f.NodeId == requestedNid
                || (MailApiEntryId.TryParseString(f.EntryId, out var nid, out _) && nid == requestedNid));
            if (folder != null) return folder;
        }

        // A "0x" prefix switches to hexadecimal parsing. For example, "0x20" gives 32, while "20"
        // gives 20.
        if (uint.TryParse(entryId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? entryId.Substring(2) : entryId, 
            entryId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.Integer, 
            null, out uint folderId))
        {
            if (RootFolder.NodeId == folderId) return RootFolder;
            
            var folderById = allFolders.FirstOrDefault(f => f.NodeId == folderId);
            if (folderById != null) return folderById;
        }

        if (string.Equals(RootFolder.DisplayName, entryId, StringComparison.OrdinalIgnoreCase))
        {
            return RootFolder;
        }

        var byName = allFolders.FirstOrDefault(f => string.Equals(f.DisplayName, entryId, StringComparison.OrdinalIgnoreCase));
        if (byName != null)
        {
            return byName;
        }

        // Backslashes are treated as slashes, and only the final segment is compared. For example,
        // "\\Top\\Inbox\\" becomes "Top/Inbox", whose leaf is "Inbox". The leaf can match a
        // same-named folder anywhere in the tree, not necessarily along that path.
        string cleanPath = entryId.Replace('\\', '/').Trim('/');
        string leafName = cleanPath.Contains('/') ? cleanPath.Substring(cleanPath.LastIndexOf('/') + 1) : cleanPath;

        var byNormPath = allFolders.FirstOrDefault(f => string.Equals(f.DisplayName, leafName, StringComparison.OrdinalIgnoreCase));
        if (byNormPath != null)
        {
            return byNormPath;
        }

        return null;
    }

    /// <summary>
    /// Gets a specific folder by its ID represented as a byte array.
    /// </summary>
    public DataFolder GetFolderById(byte[] entryId)
    {
        if (entryId is null || entryId.Length == 0)
        {
            return null;
        }

        // Byte IDs are converted to a hex string and then go through the same lookup chain as
        // string IDs.
        return GetFolderById(MailApiEntryId.ToHexString(entryId));
    }

    /// <summary>
    /// Tries to get a folder by its ID without throwing exceptions.
    /// </summary>
    public bool TryToGetFolderById(string entryId, out DataFolder folder)
    {
        folder = GetFolderById(entryId);
        return folder != null;
    }

    /// <summary>
    /// Gets the parent folder of an item or folder by its Entry ID.
    /// </summary>
    public DataFolder GetParentFolder(string entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId))
        {
            return null;
        }

        // Folder entry IDs are checked before message entry IDs. For a folder this returns its
        // parent, and for a message it returns the containing folder. The root's own parent is
        // never returned, because the root is not part of this enumeration.
        foreach (var folder in RootFolder.EnumerateFolders(true))
        {
            if (string.Equals(folder.EntryId, entryId, StringComparison.OrdinalIgnoreCase))
            {
                return folder.Parent;
            }
        }

        // Every folder, the root included, is searched for a message with this ID. The first
        // folder in enumeration order wins.
        foreach (var folder in GetAllFolders())
        {
            if (folder.GetMessage(entryId) != null)
            {
                return folder;
            }
        }

        return null;
    }

    /// <summary>
    /// Extracts and hydrates a full OutlookMessage by its Entry ID from the PST/OST file.
    /// </summary>
    public OutlookMessage ExtractMessage(string entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId))
        {
            return null;
        }

        // This is a linear search over all folders, so each call costs a full tree walk.
        foreach (var folder in GetAllFolders())
        {
            var msg = folder.GetMessage(entryId);
            if (msg != null)
            {
                return msg;
            }
        }

        return null;
    }

    /// <summary>
    /// Extracts and hydrates a full OutlookMessage by its Entry ID (as byte array) from the PST/OST file.
    /// </summary>
    public OutlookMessage ExtractMessage(byte[] entryId)
    {
        if (entryId is null || entryId.Length == 0)
        {
            return null;
        }

        return ExtractMessage(MailApiEntryId.ToHexString(entryId));
    }

    /// <summary>
    /// Extracts a full OutlookMessage from a MailSummary lightweight struct.
    /// </summary>
    public OutlookMessage ExtractMessage(MailSummary messageInfo)
    {
        if (messageInfo == null)
        {
            throw new ArgumentNullException(nameof(messageInfo));
        }

        // If we have an EntryId, look the message up in the file
        if (!string.IsNullOrEmpty(messageInfo.EntryId))
        {
            // If the entry ID is not found in the file, the lookup falls back to the message
            // carried by the summary instead of returning null.
            var extracted = ExtractMessage(messageInfo.EntryId);
            if (extracted != null)
            {
                return extracted;
            }
        }

        // Fallback to embedded instance
        return messageInfo.GetMessage();
    }

    /// <summary>
    /// Returns the given live OutlookMessage instance.
    /// </summary>
    public OutlookMessage ExtractMessage(OutlookMessage message)
    {
        return message ?? throw new ArgumentNullException(nameof(message));
    }

    /// <summary>
    /// Saves an individual message to a target stream in MSG format.
    /// </summary>
    public void SaveMessageToStream(string entryId, Stream stream)
    {
        var message = ExtractMessage(entryId);
        if (message == null)
        {
            throw new KeyNotFoundException($"Message with EntryId '{entryId}' not found.");
        }

        message.Save(stream, MessageFormat.Msg);
    }

    /// <summary>
    /// Extracts the attachments associated with a message by its Entry ID.
    /// </summary>
    public IReadOnlyList<MailApiAttachment> ExtractAttachments(string entryId)
    {
        var message = ExtractMessage(entryId);
        // An unknown ID yields an empty list rather than null.
        return message?.Attachments.AsReadOnly() ?? (IReadOnlyList<MailApiAttachment>)Array.Empty<MailApiAttachment>();
    }

    /// <summary>
    /// Extracts the recipients associated with a message by its Entry ID.
    /// </summary>
    public IReadOnlyList<MailApiRecipient> ExtractRecipients(string entryId)
    {
        var message = ExtractMessage(entryId);
        return message?.Recipients.AsReadOnly() ?? (IReadOnlyList<MailApiRecipient>)Array.Empty<MailApiRecipient>();
    }

    /// <summary>
    /// Extracts the value of a specific MAPI property from a message or folder by its Entry ID.
    /// </summary>
    public object ExtractProperty(string entryId, uint tag)
    {
        // The message lookup runs first. Only when no message has this ID is the value read from a
        // folder, through the full folder lookup chain.
        var msg = ExtractMessage(entryId);
        if (msg != null)
        {
            return msg[tag];
        }

        var folder = GetFolderById(entryId);
        if (folder != null)
        {
            return folder.GetProperty(tag)?.Value;
        }

        return null;
    }

    /// <summary>
    /// Deletes an item (message) from the PST/OST by its Entry ID.
    /// </summary>
    public bool DeleteItem(string entryId)
    {
        if (string.IsNullOrWhiteSpace(entryId))
        {
            return false;
        }

        // Only the first folder that reports a successful delete is affected.
        foreach (var folder in GetAllFolders())
        {
            if (folder.DeleteChildItem(entryId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Moves an item (message or subfolder) from its current folder to the specified destination folder.
    /// </summary>
    public bool MoveItem(string itemEntryId, string destinationFolderEntryId)
    {
        if (string.IsNullOrWhiteSpace(itemEntryId) || string.IsNullOrWhiteSpace(destinationFolderEntryId))
        {
            return false;
        }

        // If the ID lookup finds nothing, the destination is searched again by display name.
        var destFolder = GetFolderById(destinationFolderEntryId) 
            ?? GetAllFolders().FirstOrDefault(f => string.Equals(f.DisplayName, destinationFolderEntryId, StringComparison.OrdinalIgnoreCase));

        if (destFolder == null)
        {
            return false;
        }

        // Messages are tried first. The item is treated as a subfolder only if no folder holds a
        // message with this ID.
        var sourceFolder = GetParentFolder(itemEntryId);
        if (sourceFolder != null)
        {
            var msg = sourceFolder.GetMessage(itemEntryId);
            if (msg != null)
            {
                return sourceFolder.MoveMessage(msg, destFolder);
            }
        }

        var subFolder = GetFolderById(itemEntryId);
        if (subFolder != null && subFolder.Parent != null)
        {
            // The subfolder is detached from its parent by display name before it is adopted. A
            // move is reported as successful regardless of what these two calls return.
            subFolder.Parent.DeleteChildFolder(subFolder.DisplayName);
            destFolder.AdoptSubFolder(subFolder);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Modifies a MAPI property of a message in the PST by its Entry ID.
    /// </summary>
    public bool ChangeMessage(string messageEntryId, MailApiProperty property)
    {
        if (property == null)
        {
            throw new ArgumentNullException(nameof(property));
        }

        var message = ExtractMessage(messageEntryId);
        if (message == null)
        {
            return false;
        }

        // The change applies to the in-memory message and reaches the file only on the next Save
        // or Dispose.
        message.SetProperty(property);
        return true;
    }

    /// <summary>
    /// Adds an attachment to a message in the PST by its Entry ID.
    /// </summary>
    public void AddAttachmentToMessage(string messageEntryId, MailApiAttachment attachment)
    {
        if (attachment == null)
        {
            throw new ArgumentNullException(nameof(attachment));
        }

        var message = ExtractMessage(messageEntryId) ?? throw new InvalidOperationException($"Message with EntryId '{messageEntryId}' not found.");
        message.AddAttachment(attachment);
    }

    /// <summary>
    /// Saves a message directly to a target stream in EML format or MSG format.
    /// </summary>
    public void SaveMessageToStream(string messageEntryId, Stream targetStream, MessageFormat format = MessageFormat.Eml)
    {
        var message = ExtractMessage(messageEntryId) ?? throw new InvalidOperationException($"Message with EntryId '{messageEntryId}' not found.");
        message.Save(targetStream, format);
    }

    /// <summary>
    /// Finds all child subfolders of a given parent folder by its Entry ID.
    /// </summary>
    public IEnumerable<DataFolder> FindSubfolders(string parentEntryId)
    {
        var parent = GetFolderById(parentEntryId);
        return parent?.GetSubFolders() ?? Enumerable.Empty<DataFolder>();
    }

    /// <summary>
    /// Retrieves a list of messages matching a strongly-typed MailQuery.
    /// </summary>
    public IEnumerable<OutlookMessage> FindMessages(MailQuery query)
    {
        if (query == null)
        {
            throw new ArgumentNullException(nameof(query));
        }

        // Results are produced lazily, so folders are searched only as the caller iterates.
        foreach (var folder in GetAllFolders())
        {
            foreach (var message in folder.GetContents(query))
            {
                yield return message;
            }
        }
    }

    /// <summary>
    /// Lazily enumerates folder messages in a PST/OST file.
    /// </summary>
    public IEnumerable<MailSummary> EnumerateMessages(DataFolder folder = null)
    {
        var target = folder ?? RootFolder;
        // Without a folder argument, the whole tree from the root is enumerated recursively. A
        // folder passed in is enumerated non-recursively.
        return target.EnumerateMessages(folder == null);
    }

    /// <summary>
    /// Lazily enumerates folder messages in a PST/OST file by folder Entry ID.
    /// </summary>
    public IEnumerable<MailSummary> EnumerateMessages(string folderEntryId)
    {
        var folder = GetFolderById(folderEntryId);
        if (folder == null)
        {
            return Enumerable.Empty<MailSummary>();
        }

        // Only the named folder's own messages are listed, not its subfolders'. An unknown ID
        // yields an empty sequence.
        return folder.EnumerateMessages(false);
    }

    /// <summary>
    /// Finds and returns a list of all folders in the file (recursive).
    /// </summary>
    public IEnumerable<DataFolder> GetAllFolders()
    {
        // The root comes first, followed by every descendant, so callers search the root before
        // any subfolder.
        yield return RootFolder;

        foreach (var folder in RootFolder.EnumerateFolders(true))
        {
            yield return folder;
        }
    }

    /// <summary>
    /// Sets the physical file format used when saving this PST/OST file.
    /// </summary>
    public void ConvertTo(FileFormat format)
    {
        // This only changes the format used by later writes. Nothing is written here.
        codec.Format = format;
    }

    /// <summary>
    /// Saves the current PST/OST file as a new file (alias for Save with path).
    /// </summary>
    public void SaveAs(string destinationPath, FileFormat format)
    {
        // FileMode.Create overwrites any existing file at the destination.
        using var fs = new FileStream(destinationPath, FileMode.Create, FileAccess.ReadWrite);
        SaveAs(fs, format);
    }

    /// <summary>
    /// Saves the current file contents to another stream in a specific format.
    /// </summary>
    public void SaveAs(Stream destinationStream, FileFormat format)
    {
        if (destinationStream is null)
        {
            throw new ArgumentNullException(nameof(destinationStream));
        }

        // The requested format applies only to this one write. The finally block restores the
        // previous format even if WriteFile throws, so later Save calls keep the file's own
        // format.
        var originalFormat = codec.Format;
        codec.Format = format;
        codec.PasswordCrc = Store.IsPasswordProtected ? Store.PasswordCrc : 0u;
        try
        {
            codec.WriteFile(destinationStream, RootFolder);
        }
        finally
        {
            codec.Format = originalFormat;
        }
    }

    /// <summary>
    /// Splits this file into chunks of max <paramref name="chunkSize"/> size.
    /// </summary>
    public List<string> SplitInto(long chunkSize, string path)
        => DataFileSplitter.SplitInto(this, chunkSize, path, null);

    /// <summary>
    /// Splits this file into chunks of max <paramref name="chunkSize"/> size.
    /// </summary>
    public List<string> SplitInto(long chunkSize, string partFileNamePrefix, string path)
        => DataFileSplitter.SplitInto(this, chunkSize, path, partFileNamePrefix);

    /// <summary>
    /// Splits this file into chunks of max <paramref name="chunkSizeMb"/> size (in megabytes).
    /// </summary>
    public List<string> SplitInto(int chunkSizeMb, string path)
        => DataFileSplitter.SplitInto(this, chunkSizeMb * 1024L * 1024L, path, null);

    /// <summary>
    /// Splits this file into chunks of max <paramref name="chunkSizeMb"/> size (in megabytes).
    /// </summary>
    public List<string> SplitInto(int chunkSizeMb, string partFileNamePrefix, string path)
        => DataFileSplitter.SplitInto(this, chunkSizeMb * 1024L * 1024L, path, partFileNamePrefix);

    /// <summary>
    /// Merges the specified source PSTs into this one.
    /// </summary>
    public void MergeWith(params string[] sourcePstPaths)
        => PstMerger.MergeWith(this, (IEnumerable<string>)sourcePstPaths);

    /// <summary>
    /// Merges the specified source PSTs into this one.
    /// </summary>
    public void MergeWith(IEnumerable<string> sourcePstPaths)
        => PstMerger.MergeWith(this, sourcePstPaths);

    /// <summary>
    /// Merges the specified source PST streams into this one.
    /// </summary>
    public void MergeWith(params Stream[] sourceStreams)
        => PstMerger.MergeWith(this, (IEnumerable<Stream>)sourceStreams);

    /// <summary>
    /// Merges the specified source PST streams into this one.
    /// </summary>
    public void MergeWith(IEnumerable<Stream> sourceStreams)
        => PstMerger.MergeWith(this, sourceStreams);

    /// <summary>
    /// Exports the file to mbox
    /// </summary>
    /// <param name="targetPath">Path to export file to</param>
    /// <param name="options">Options for export</param>
    /// <returns>Number of messages exported</returns>
    public int ExportToMbox(string targetPath, PstToMboxOptions options = null)
        => PstToMboxConverter.Convert(this, targetPath, options);

    /// <summary>
    /// Exports the file to OLM (Outlook for Mac) format.
    /// </summary>
    /// <param name="targetOlmPath">Path to the output .OLM file.</param>
    /// <param name="progressCallback">Callback receiving the progress percentage and a status text.</param>
    /// <returns>Number of items exported</returns>
    public int ExportToOlm(string targetOlmPath, Action<int, string> progressCallback = null)
        => PstToOlmConverter.Convert(this, targetOlmPath, progressCallback);

    /// <summary>
    /// Saves the modified file structure back to disk or to the original stream.
    /// </summary>
    public void Save(string destinationPath = null)
    {
        codec.PasswordCrc = Store.IsPasswordProtected ? Store.PasswordCrc : 0u;
        // With a path, the data goes to a new file and the opened stream is left as it was.
        // Without a path, the opened stream itself must be writable.
        if (!string.IsNullOrEmpty(destinationPath))
        {
            using (var fs = new FileStream(destinationPath, FileMode.Create, FileAccess.ReadWrite))
            {
                codec.WriteFile(fs, RootFolder);
            }
        }
        else
        {
            if (!CanWrite)
            {
                throw new InvalidOperationException("No writable stream or destination path available.");
            }

            codec.WriteFile(dataStream, RootFolder);
        }
    }

    /// <summary>
    /// Saves the file directly to a target stream.
    /// </summary>
    public void Save(Stream targetStream)
    {
        if (targetStream is null)
        {
            throw new ArgumentNullException(nameof(targetStream));
        }

        codec.PasswordCrc = Store.IsPasswordProtected ? Store.PasswordCrc : 0u;
        codec.WriteFile(targetStream, RootFolder);
    }

    /// <summary>
    /// Extracts all calendar items from the PST file as a multi-event ICalendarCollection.
    /// </summary>
    public MailApiCalendarCollection GetCalendarItems()
    {
        var results = RootFolder.GetCalendarItems(true);

        // Also pick up recovered appointments from the Deleted Items folder, unless the recursive
        // root search above already covered it.
        var deleted = GetPredefinedFolder(StandardFolder.DeletedItems);
        // Asking for Deleted Items creates that folder if it is absent, so exporting can add a
        // folder to the file.
        if (deleted != null && !RootFolder.EnumerateFolders(true).Contains(deleted))
            foreach (var e in deleted.GetCalendarItems(true)) results.Add(e);

        return results;
    }

    /// <summary>
    /// Exports all calendar items to an .ics file.
    /// </summary>
    public void SaveAsIcs(string filePath)
    {
        var collection = GetCalendarItems();
        collection.Save(filePath);
    }

    /// <summary>
    /// Exports all calendar items to a stream.
    /// </summary>
    public void SaveAsIcs(Stream stream)
    {
        var collection = GetCalendarItems();
        collection.Save(stream);
    }

    /// <summary>
    /// Extracts all contact items from the PST file as a multi-contact vCardCollection.
    /// </summary>
    public MailApiContactCollection GetContactItems()
    {
        var results = RootFolder.GetContactItems(true);

        // Deduplicate from Deleted Items (recovered contacts)
        var deleted = GetPredefinedFolder(StandardFolder.DeletedItems);
        // Asking for Deleted Items can create that folder too. Unlike calendar items, contacts
        // already in the collection are skipped.
        if (deleted != null)
        {
            foreach (var card in deleted.GetContactItems(true))
            {
                if (!results.Contains(card)) results.Add(card);
            }
        }

        return results;
    }

    /// <summary>
    /// Exports all contact items to a .vcf file.
    /// </summary>
    public void SaveAsVcf(string filePath)
    {
        var collection = GetContactItems();
        collection.Save(filePath);
    }

    /// <summary>
    /// Exports all contact items to a stream.
    /// </summary>
    public void SaveAsVcf(Stream stream)
    {
        var collection = GetContactItems();
        collection.Save(stream);
    }

    private void LoadFromStream()
    {
        if (dataStream == null)
        {
            throw new InvalidOperationException("The input stream is not initialized.");
        }

        // Reading always starts at offset 0, whatever position the caller left the stream at.
        dataStream.Position = 0;
        // This replaces the placeholder root made in the constructor. Anything that captured the
        // old RootFolder before this point no longer refers to the file's tree.
        this.RootFolder = codec.ReadFile(dataStream);

        // An empty store GUID from the file leaves the store's existing RecordKey untouched rather
        // than overwriting it with zeros.
        if (codec.StoreGuid != Guid.Empty)
        {
            Store.RecordKey = codec.StoreGuid;
        }

        // Store properties read by the codec are copied onto Store one by one. A later entry with
        // the same property replaces an earlier one.
        foreach (var kvp in codec.Properties)
        {
            Store.SetProperty(kvp.Value);
        }

        Store.PasswordCrc = codec.PasswordCrc;
        Store.IsPasswordProtected = codec.PasswordCrc != 0;
    }

    /// <summary>
    /// Only these five mail folders are made on creation. Calendar, Contacts and the others appear
    /// only when first requested.
    /// </summary>
    private void CreateDefaultFolders()
    {
        GetPredefinedFolder(StandardFolder.Inbox);
        GetPredefinedFolder(StandardFolder.SentItems);
        GetPredefinedFolder(StandardFolder.DeletedItems);
        GetPredefinedFolder(StandardFolder.Drafts);
        GetPredefinedFolder(StandardFolder.Outbox);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The flag is set before saving, so a second Dispose call, or a re-entrant one during
        // Save, returns at once instead of saving twice.
        disposed = true;

        // Disposing a writable file saves it implicitly. Any exception from that save is
        // swallowed, so Dispose never throws and the stream is still released. A failed save is
        // therefore silent here; call Save explicitly to observe errors.
        try
        {
            if (CanWrite)
            {
                Save();
            }
        }
        catch
        {
        }

        // After this, dataStream is null, so CanWrite reports false and Save() with no path throws
        // InvalidOperationException.
        dataStream?.Dispose();
        dataStream = null;
    }
}
