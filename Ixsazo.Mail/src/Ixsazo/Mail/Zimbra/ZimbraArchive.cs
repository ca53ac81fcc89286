using System.IO.Compression;
using System.Text;
using Archives;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.DataFile;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mbox;

namespace Ixsazo.Mail.Zimbra;

/// <summary>
/// Represents a Zimbra mailbox archive in TGZ (Tarred GZipped) format.
/// Zimbra archives contain individually compressed EML files for maximum portability,
/// storing folders, contacts, and calendars in native folder structures.
/// </summary>
public class ZimbraArchive : IDisposable
{
    // Fields initialized in constructor or ReadIndex()
    private readonly Stream _archiveStream;
    private readonly bool _leaveOpen;
    private bool _disposed;

    private readonly List<ZimbraItemInfo> _items = new List<ZimbraItemInfo>();
    /// <summary>
    /// Keys are compared case-insensitively. Two tar entries whose paths differ only by case share
    /// one slot, and the later content replaces the earlier one, while _items keeps a descriptor
    /// for each.
    /// </summary>
    private readonly Dictionary<string, byte[]> _itemData = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Attaches to an existing Zimbra TGZ archive stream and parses its structure.
    /// </summary>
    /// <param name="stream">A readable stream containing the Zimbra archive.</param>
    /// <param name="leaveOpen">Whether the stream should remain open after disposal.</param>
    public ZimbraArchive(Stream stream, bool leaveOpen = false)
    {
        _archiveStream = stream ?? throw new ArgumentNullException(nameof(stream));
        _leaveOpen = leaveOpen;

        // The whole archive is read into memory here. Every later operation works from _items and
        // _itemData, not from the stream.
        ReadIndex();
    }

    /// <summary>
    /// Opens a Zimbra TGZ archive file from the local filesystem.
    /// </summary>
    /// <param name="filePath">Path to the .tgz file.</param>
    /// <returns>A loaded ZimbraArchive instance.</returns>
    public static ZimbraArchive FromFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Zimbra archive not found.", filePath);
        }

        var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return new ZimbraArchive(stream, leaveOpen: false);
    }

    /// <summary>
    /// Wraps an existing readable stream containing a Zimbra TGZ archive.
    /// </summary>
    /// <param name="stream">Source stream.</param>
    /// <param name="leaveOpen">Whether to leave the stream open upon disposal.</param>
    /// <returns>A loaded ZimbraArchive instance.</returns>
    public static ZimbraArchive FromStream(Stream stream, bool leaveOpen = false)
    {
        return new ZimbraArchive(stream, leaveOpen);
    }

    /// <summary>
    /// Initializes a new Zimbra TGZ archive builder at the specified file path.
    /// </summary>
    /// <param name="filePath">Target export path.</param>
    /// <returns>A ZimbraWriter builder.</returns>
    public static ZimbraWriter Create(string filePath)
    {
        return new ZimbraWriter(filePath);
    }

    /// <summary>
    /// Initializes a new Zimbra TGZ archive builder over a custom writable stream.
    /// </summary>
    /// <param name="stream">Target stream.</param>
    /// <param name="leaveOpen">Whether to keep the stream open upon disposal.</param>
    /// <returns>A ZimbraWriter builder.</returns>
    public static ZimbraWriter Create(Stream stream, bool leaveOpen = false)
    {
        return new ZimbraWriter(stream, leaveOpen);
    }

    /// <summary>
    /// Gets the total number of items (messages, contacts, and calendars) contained in this archive.
    /// </summary>
    /// <returns>The item count.</returns>
    public int GetTotalItemsCount() => _items.Count;

    /// <summary>
    /// Retrieves a read-only list of item info structures stored in this archive.
    /// </summary>
    public IReadOnlyList<ZimbraItemInfo> Items => _items;

    /// <summary>
    /// Enumerates all mail messages stored in this archive lazily, using memory-efficient streaming.
    /// Only processes items detected as mail messages (excludes contacts and calendars).
    /// </summary>
    /// <returns>An enumerable sequence of decoded OutlookMessages.</returns>
    public IEnumerable<OutlookMessage> EnumerateMessages()
    {
        foreach (var item in _items)
        {
            // Any other entry, including non-.eml files, is passed to the decoder, and entries
            // that fail to decode are dropped.
            if (item.IsContact || item.IsCalendar || item.IsTask)
            {
                continue;
            }

            var message = ParseAndDecodeItem(item);
            if (message != null)
            {
                yield return message;
            }
        }
    }

    /// <summary>
    /// Enumerates all decoded mail messages stored in this archive.
    /// </summary>
    public IEnumerable<OutlookMessage> GetAllMessages() => EnumerateMessages();

    /// <summary>
    /// Finds message metadata matching the specified predicate without decoding message bodies.
    /// </summary>
    /// <param name="predicate">The filtering condition.</param>
    /// <returns>Matching item descriptors.</returns>
    public IEnumerable<ZimbraItemInfo> FindMessages(Func<ZimbraItemInfo, bool> predicate)
    {
        if (predicate == null)
        {
            throw new ArgumentNullException(nameof(predicate));
        }

        // Evaluation is deferred, and the predicate sees every item, contacts and calendars
        // included.
        return _items.Where(predicate);
    }

    /// <summary>
    /// Executes an indexed, memory-efficient search across messages using metadata filters.
    /// </summary>
    /// <param name="keyword">Optional keyword search inside Sender/Subject.</param>
    /// <param name="since">Optional date filtering lower bound.</param>
    /// <param name="hasAttachments">Optional filter for attachments presence.</param>
    /// <returns>Enumerable of matched OutlookMessages.</returns>
    public IEnumerable<OutlookMessage> Search(string keyword = null, DateTime? since = null, bool? hasAttachments = null)
    {
        foreach (var item in _items)
        {
            if (item.IsContact || item.IsCalendar || item.IsTask)
            {
                continue;
            }

            if (hasAttachments.HasValue && item.HasAttachments != hasAttachments.Value)
            {
                continue;
            }

            if (since.HasValue)
            {
                // Items without a parsed date always pass the since filter.
                if (item.Date.HasValue && item.Date.Value < since.Value)
                {
                    continue;
                }
            }

            // Only the peeked header metadata is searched, never the body, and filtering happens
            // before decoding so that only matches are parsed.
            if (!string.IsNullOrEmpty(keyword))
            {
                bool matchesSubject = item.Subject.Contains(keyword, StringComparison.OrdinalIgnoreCase);
                bool matchesSender = item.Sender.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                                     item.SenderAddress.Contains(keyword, StringComparison.OrdinalIgnoreCase);

                if (!matchesSubject && !matchesSender)
                {
                    continue;
                }
            }

            var message = ParseAndDecodeItem(item);
            if (message != null)
            {
                yield return message;
            }
        }
    }

    /// <summary>
    /// Splits the current Zimbra archive into multiple child .tgz files, starting a new file once the current one reaches a specified size.
    /// </summary>
    /// <param name="maxBytesPerChunk">Size in bytes at which a new child archive file is started.</param>
    /// <param name="outputDirectory">Destination directory for split .tgz archives.</param>
    /// <param name="prefix">File base string prefix (default: "zimbra_part_").</param>
    /// <returns>Paths of the generated .tgz files.</returns>
    public List<string> SplitInto(long maxBytesPerChunk, string outputDirectory, string prefix = "zimbra_part_")
    {
        Directory.CreateDirectory(outputDirectory);
        var generatedFiles = new List<string>();
        int partIndex = 1;
        string currentFilePath = Path.Combine(outputDirectory, $"{prefix}{partIndex}.tgz");
        var currentWriter = new ZimbraWriter(currentFilePath);
        // The writer's GZip and file streams buffer, so the part's size is counted from the bytes added.
        long chunkBytes = 0;

        try
        {
            foreach (var info in _items)
            {
                // Checked before each item is added, so every part holds at least one item even
                // when maxBytesPerChunk is zero or negative. A part can overshoot by up to one
                // item. For example, with a 100-byte limit and items of 60, 60 and 60 bytes, part
                // 1 takes 120 bytes and part 2 takes 60.
                if (chunkBytes > 0 && chunkBytes >= maxBytesPerChunk)
                {
                    currentWriter.Dispose();
                    generatedFiles.Add(currentFilePath);

                    partIndex++;
                    chunkBytes = 0;
                    currentFilePath = Path.Combine(outputDirectory, $"{prefix}{partIndex}.tgz");
                    currentWriter = new ZimbraWriter(currentFilePath);
                }

                if (_itemData.TryGetValue(info.EntryPath, out var data))
                {
                    currentWriter.AddFile(info.EntryPath, data);
                    chunkBytes += data.Length;
                }
            }

            currentWriter.Dispose();

            // Reports the last part. With no items, this is the first file, and it is listed only
            // if the writer created it.
            if (File.Exists(currentFilePath) && !generatedFiles.Contains(currentFilePath))
            {
                generatedFiles.Add(currentFilePath);
            }
        }
        catch
        {
            currentWriter?.Dispose();
            throw;
        }

        return generatedFiles;
    }

    /// <summary>
    /// Splits the current Zimbra archive into multiple child .tgz files, keeping each chunk under a specified number of messages.
    /// </summary>
    /// <param name="messagesPerFile">Maximum number of items per child archive file.</param>
    /// <param name="outputDirectory">Destination directory for split .tgz archives.</param>
    /// <param name="prefix">File base string prefix (default: "zimbra_chunk_").</param>
    /// <returns>Paths of the generated .tgz files.</returns>
    public List<string> SplitByCount(int messagesPerFile, string outputDirectory, string prefix = "zimbra_chunk_")
    {
        Directory.CreateDirectory(outputDirectory);
        var generatedFiles = new List<string>();
        int partIndex = 1;
        int messagesInCurrentFile = 0;
        string currentFilePath = Path.Combine(outputDirectory, $"{prefix}{partIndex}.tgz");
        var currentWriter = new ZimbraWriter(currentFilePath);

        try
        {
            foreach (var info in _items)
            {
                // The limit counts every item with data, contacts and calendars included. A part
                // is closed only when another item arrives, so no trailing empty part is started.
                if (messagesInCurrentFile >= messagesPerFile)
                {
                    currentWriter.Dispose();
                    generatedFiles.Add(currentFilePath);

                    partIndex++;
                    messagesInCurrentFile = 0;
                    currentFilePath = Path.Combine(outputDirectory, $"{prefix}{partIndex}.tgz");
                    currentWriter = new ZimbraWriter(currentFilePath);
                }

                if (_itemData.TryGetValue(info.EntryPath, out var data))
                {
                    currentWriter.AddFile(info.EntryPath, data);
                    messagesInCurrentFile++;
                }
            }

            currentWriter.Dispose();

            if (File.Exists(currentFilePath) && !generatedFiles.Contains(currentFilePath))
            {
                generatedFiles.Add(currentFilePath);
            }
        }
        catch
        {
            currentWriter?.Dispose();
            throw;
        }

        return generatedFiles;
    }

    /// <summary>
    /// Merges multiple Zimbra .tgz archive files into a single combined target archive file.
    /// </summary>
    /// <param name="sourceTgzFiles">Source archive file paths.</param>
    /// <param name="targetTgzPath">Destination archive file path.</param>
    /// <param name="deduplicate">If true, skips duplicate messages (checks Message-ID, or Sender, Subject, and Date when it is missing).</param>
    /// <returns>Total count of files merged.</returns>
    public static int Merge(IEnumerable<string> sourceTgzFiles, string targetTgzPath, bool deduplicate = true)
    {
        // One set spans all sources, so the first occurrence in source order is kept and later
        // duplicates are dropped.
        var uniqueKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int mergedCount = 0;

        using (var writer = new ZimbraWriter(targetTgzPath))
        {
            foreach (var file in sourceTgzFiles)
            {
                // Each source is loaded fully and disposed before the next one, so only one
                // source's data is held at a time.
                using (var archive = ZimbraArchive.FromFile(file))
                {
                    foreach (var info in archive._items)
                    {
                        // An entry with none of these to compare (a contact, a calendar) is keyed by its path.
                        string uniqueKey = !string.IsNullOrEmpty(info.MessageId) ? info.MessageId
                            : info.Date.HasValue || info.Subject.Length > 0 || info.SenderAddress.Length > 0
                                ? $"{info.Subject}_{info.SenderAddress}_{info.Date?.Ticks}"
                                : info.EntryPath;

                        // With deduplicate false, the key is computed but never recorded, and
                        // every entry with data is written.
                        if (!deduplicate || uniqueKeys.Add(uniqueKey))
                        {
                            if (archive._itemData.TryGetValue(info.EntryPath, out var data))
                            {
                                writer.AddFile(info.EntryPath, data);
                                mergedCount++;
                            }
                        }
                    }
                }
            }
        }

        return mergedCount;
    }

    /// <summary>
    /// Rewrites all archive items with content into a new compacted archive file.
    /// </summary>
    /// <param name="targetTgzPath">Destination compacted archive path.</param>
    public void Compact(string targetTgzPath)
    {
        using (var writer = new ZimbraWriter(targetTgzPath))
        {
            foreach (var info in _items)
            {
                if (_itemData.TryGetValue(info.EntryPath, out var data))
                {
                    writer.AddFile(info.EntryPath, data);
                }
            }
        }
    }

    /// <summary>
    /// Converts this Zimbra archive to a standard Microsoft Outlook PST file.
    /// </summary>
    /// <param name="targetPstPath">Destination PST file path.</param>
    /// <param name="rootFolderName">Root folder name in the PST file (default: "Zimbra Mailbox").</param>
    public void ConvertToPst(string targetPstPath, string rootFolderName = "Zimbra Mailbox")
    {
        using (var pst = OutlookDataFile.Create(targetPstPath, FileFormatVersion.Unicode, FileFormat.Pst))
        {
            DataFolder rootFolder = pst.RootFolder.AddSubFolder(rootFolderName, containerClass: null);
            // The cache is case-insensitive, so folder paths that differ only by case land in the
            // same PST folder. The empty path maps to the root folder.
            var foldersMap = new Dictionary<string, DataFolder>(StringComparer.OrdinalIgnoreCase)
            {
                [string.Empty] = rootFolder
            };

            foreach (var info in _items)
            {
                if (info.IsContact || info.IsCalendar || info.IsTask)
                {
                    continue;
                }

                string path = info.FolderPath ?? string.Empty;
                if (!foldersMap.TryGetValue(path, out var targetFolder))
                {
                    targetFolder = CreateFolderHierarchy(rootFolder, path);
                    foldersMap[path] = targetFolder;
                }

                var message = ParseAndDecodeItem(info);
                if (message != null)
                {
                    targetFolder.AddMessage(message);
                }
            }
        }
    }

    private DataFolder CreateFolderHierarchy(DataFolder root, string path)
    {
        // Segments are trimmed and empty ones dropped, so "Inbox//Sub " resolves the same as
        // "Inbox/Sub".
        string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        DataFolder current = root;

        foreach (var part in parts)
        {
            // An existing subfolder with a case-insensitively equal name is reused before a new
            // one is added.
            current = current.GetSubFolders().FirstOrDefault(f => string.Equals(f.DisplayName, part, StringComparison.OrdinalIgnoreCase))
                      ?? current.AddSubFolder(part, containerClass: null);
        }

        return current;
    }

    /// <summary>
    /// Converts this Zimbra archive to a standard text Unix Mbox mailbox file.
    /// </summary>
    /// <param name="targetMboxPath">Destination Mbox file path.</param>
    public void ConvertToMbox(string targetMboxPath)
    {
        using (var mbox = MboxArchive.Create(targetMboxPath, null))
        {
            foreach (var message in EnumerateMessages())
            {
                mbox.AddMessage(message);
            }
        }
    }

    /// <summary>
    /// Exports all mail items inside this Zimbra archive to individual physical Outlook compliant files (.eml) on the local filesystem.
    /// </summary>
    /// <param name="outputDirectory">Destination local directory.</param>
    /// <param name="prefix">Optional file base string prefix (default: "zimbra_").</param>
    /// <returns>Total count of files exported.</returns>
    public int ExtractToEml(string outputDirectory, string prefix = "zimbra_")
    {
        Directory.CreateDirectory(outputDirectory);
        int exportedCount = 0;

        foreach (var message in EnumerateMessages())
        {
            exportedCount++;
            // Invalid filename characters are removed by splitting and rejoining, and the subject
            // is then cut to 40 characters.
            string safeSubject = string.Concat((message.Subject ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
            if (safeSubject.Length > 40) safeSubject = safeSubject.Substring(0, 40);

            // The running counter keeps names unique when subjects collide, and numbering starts
            // at 1.
            string filePath = Path.Combine(outputDirectory, $"{prefix}{exportedCount}_{safeSubject}.eml");
            File.WriteAllText(filePath, message.ToEml(), Encoding.UTF8);
        }

        return exportedCount;
    }

    /// <summary>
    /// Exports the entire structural Zimbra mailbox, including directory structures and items, to the local disk.
    /// </summary>
    /// <param name="outputDirectory">Target directory path.</param>
    public void ExportTo(string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);

        // The prefix ends with a separator so that a sibling such as "out2" is not accepted as
        // lying inside "out".
        string baseFullPath = Path.GetFullPath(outputDirectory);
        string basePrefix = Path.EndsInDirectorySeparator(baseFullPath)
            ? baseFullPath
            : baseFullPath + Path.DirectorySeparatorChar;

        // Walks the stored data rather than _items, so each distinct path is written once with its
        // final content.
        foreach (var kvp in _itemData)
        {
            string cleanEntryPath = kvp.Key.Replace('/', Path.DirectorySeparatorChar);
            string absolutePath = Path.GetFullPath(Path.Combine(baseFullPath, cleanEntryPath));

            // The first entry that resolves outside the directory aborts the export, and files
            // written before it remain on disk.
            if (!absolutePath.StartsWith(basePrefix, StringComparison.Ordinal))
            {
                throw new IOException($"Archive entry '{kvp.Key}' resolves outside of the output directory.");
            }

            string directoryName = Path.GetDirectoryName(absolutePath);
            if (!string.IsNullOrEmpty(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            File.WriteAllBytes(absolutePath, kvp.Value);
        }
    }

    private void ReadIndex()
    {
        // Check magic bytes for GZip (TGZ) format: 1F 8B
        _archiveStream.Seek(0, SeekOrigin.Begin);
        int b1 = _archiveStream.ReadByte();
        int b2 = _archiveStream.ReadByte();
        // Rewinds after probing the two magic bytes so the GZip or tar reader starts at byte 0.
        // The source stream must therefore be seekable.
        _archiveStream.Seek(0, SeekOrigin.Begin);

        Stream tarStream;
        if (b1 == 0x1F && b2 == 0x8B)
        {
            // leaveOpen is true so that disposing the decompressor in the finally block never
            // closes _archiveStream. That stream's lifetime is governed by _leaveOpen and Dispose.
            tarStream = new GZipStream(_archiveStream, CompressionMode.Decompress, leaveOpen: true);
        }
        else
        {
            tarStream = _archiveStream;
        }

        try
        {
            while (true)
            {
                var header = TarHeader.Read(tarStream);
                if (header == null) break;

                string entryPath = header.Name.Replace('\\', '/').Trim('/');
                long size = header.Size;

                byte[] content = new byte[size];
                int read = 0;
                // A stream that ends early leaves the rest of the buffer zero-filled, and the
                // entry is still recorded with the size from its header.
                while (read < size)
                {
                    int chunk = tarStream.Read(content, read, (int)(size - read));
                    if (chunk == 0) break;
                    read += chunk;
                }

                // Skip padding to align with 512-byte chunks
                long remainder = (512 - (size % 512)) % 512;
                if (remainder > 0)
                {
                    byte[] dummy = new byte[remainder];
                    int d = 0;
                    while (d < remainder)
                    {
                        int chunk = tarStream.Read(dummy, d, (int)(remainder - d));
                        if (chunk == 0) break;
                        d += chunk;
                    }
                }

                // The padding is consumed before this type check so that a skipped directory or
                // link entry still leaves the stream at the next 512-byte header. Only type '0'
                // and the NUL flag are kept as regular files.
                if (header.TypeFlag != '0' && header.TypeFlag != 0) continue; // Skip directories or symlinks

                _itemData[entryPath] = content;

                // On Windows, GetDirectoryName returns backslashes, so the path is normalised back
                // to '/'. Root-level entries get an empty folder path.
                string folderPath = Path.GetDirectoryName(entryPath)?.Replace('\\', '/').Trim('/') ?? string.Empty;
                string fileName = Path.GetFileName(entryPath);

                // Determine item details immediately
                var info = new ZimbraItemInfo
                {
                    EntryPath = entryPath,
                    FolderPath = folderPath,
                    FileName = fileName,
                    Size = size,
                    IsContact = entryPath.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase) || folderPath.Contains("Contacts", StringComparison.OrdinalIgnoreCase),
                    IsCalendar = entryPath.EndsWith(".ics", StringComparison.OrdinalIgnoreCase) || folderPath.Contains("Calendar", StringComparison.OrdinalIgnoreCase) || folderPath.Contains("Emailed Contacts", StringComparison.OrdinalIgnoreCase),
                    IsTask = folderPath.Contains("Tasks", StringComparison.OrdinalIgnoreCase)
                };

                // Peek details if EML
                if (entryPath.EndsWith(".eml", StringComparison.OrdinalIgnoreCase) && content.Length > 0)
                {
                    PeekEmlHeaders(content, info);
                }

                _items.Add(info);
            }
        }
        finally
        {
            if (tarStream != _archiveStream)
            {
                tarStream.Dispose();
            }
        }
    }

    private void PeekEmlHeaders(byte[] content, ZimbraItemInfo info)
    {
        try
        {
            using (var ms = new MemoryStream(content))
            using (var sr = new StreamReader(ms, Encoding.UTF8))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // The first blank line ends the header block. Folded continuation lines match
                    // no prefix and are ignored, so only the first line of a folded header is
                    // captured.
                    if (string.IsNullOrWhiteSpace(line)) break; // End of headers

                    if (line.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))
                    {
                        // The offsets 8, 5 and 11 are the lengths of "Subject:", "From:" and
                        // "Message-ID:". A repeated header overwrites the earlier value.
                        info.Subject = line.Substring(8).Trim();
                    }
                    else if (line.StartsWith("From:", StringComparison.OrdinalIgnoreCase))
                    {
                        info.Sender = line.Substring(5).Trim();
                        // The full From value, display name included, is stored as the address.
                        info.SenderAddress = info.Sender;
                    }
                    else if (line.StartsWith("Date:", StringComparison.OrdinalIgnoreCase))
                    {
                        // The parse follows the current culture's rules. An unparsable date leaves
                        // Date unset.
                        if (DateTime.TryParse(line.Substring(5).Trim(), out var d))
                        {
                            info.Date = d;
                        }
                    }
                    else if (line.StartsWith("Message-ID:", StringComparison.OrdinalIgnoreCase))
                    {
                        info.MessageId = line.Substring(11).Trim();
                    }
                    else if (line.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
                    {
                        if (line.Contains("multipart/mixed", StringComparison.OrdinalIgnoreCase))
                        {
                            info.HasAttachments = true;
                            // This only marks that attachments are present; it is not a real
                            // count.
                            info.AttachmentCount = 1; // Approximate marker
                        }
                    }
                }
            }
        }
        catch
        {
        }
    }

    private OutlookMessage? ParseAndDecodeItem(ZimbraItemInfo info)
    {
        // A missing or empty entry yields null, and every caller skips null results.
        if (!_itemData.TryGetValue(info.EntryPath, out var content) || content.Length == 0)
        {
            return null;
        }

        try
        {
            // The bytes are always decoded as UTF-8, whatever charset the message declares.
            string emlText = Encoding.UTF8.GetString(content);
            return OutlookMessage.FromEml(emlText);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Releases underlying stream resources.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;

        if (!_leaveOpen)
        {
            _archiveStream.Dispose();
        }
    }
}
