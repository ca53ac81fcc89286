using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Archives;

namespace Ixsazo.Mail.Nsf;

public class NsfStorage : IDisposable
{
    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly BinaryReader _reader;
    private bool _isDisposed;
    private readonly List<NsfNoteInfo> _notes = new();

    /// <summary>
    /// Gets the database title extracted from the NSF file header.
    /// </summary>
    public string DatabaseTitle { get; private set; } = "Imported NSF Archive";

    /// <summary>
    /// Gets all discovered note headers in the NSF file.
    /// </summary>
    public IReadOnlyList<NsfNoteInfo> NoteHeaders => _notes;

    /// <summary>
    /// Initializes a new instance of the <see cref="NsfStorage"/> class.
    /// </summary>
    /// <param name="stream">The underlying readable stream.</param>
    /// <param name="leaveOpen">Whether to leave the stream open when disposing.</param>
    public NsfStorage(Stream stream, bool leaveOpen = false)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        _leaveOpen = leaveOpen;
        _reader = new BinaryReader(_stream, Encoding.UTF8, leaveOpen: true);
        LoadDatabase();
    }

    /// <summary>
    /// Opens an NSF storage from a local file path.
    /// </summary>
    public static NsfStorage FromFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("NSF file not found.", filePath);
        }

        return new NsfStorage(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
    }

    /// <summary>
    /// Opens an NSF storage from a readable stream.
    /// </summary>
    public static NsfStorage FromStream(Stream stream, bool leaveOpen = false)
    {
        return new NsfStorage(stream, leaveOpen);
    }

    /// <summary>
    /// Gets the total number of discovered NSF notes.
    /// </summary>
    public int GetTotalNotesCount() => _notes.Count;

    /// <summary>
    /// Enumerates all email messages parsed from the NSF container.
    /// </summary>
    public IEnumerable<Ixsazo.Mail.MailApi.OutlookMessage> EnumerateMessages()
    {
        foreach (var note in _notes)
        {
            var message = ParseMessageNoteContent(note);
            if (message != null)
            {
                yield return message;
            }
        }
    }

    /// <summary>
    /// Gets all NSF messages parsed from the container.
    /// </summary>
    public IEnumerable<Ixsazo.Mail.MailApi.OutlookMessage> GetAllMessages()
    {
        return EnumerateMessages();
    }

    /// <summary>
    /// Finds NSF notes matching a given predicate.
    /// </summary>
    public IEnumerable<NsfNoteInfo> FindMessages(Func<NsfNoteInfo, bool> predicate)
    {
        if (predicate == null) throw new ArgumentNullException(nameof(predicate));
        return _notes.Where(predicate);
    }

    /// <summary>
    /// Searches messages lazily inside NSF files.
    /// </summary>
    public IEnumerable<Ixsazo.Mail.MailApi.OutlookMessage> Search(string? keyword = null, DateTime? since = null, bool? hasAttachments = null)
    {
        foreach (var note in _notes)
        {
            if (hasAttachments.HasValue && note.HasAttachments != hasAttachments.Value) continue;
            if (since.HasValue && note.Date.HasValue && note.Date.Value < since.Value) continue;

            if (!string.IsNullOrEmpty(keyword))
            {
                bool match = (note.Subject?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true) ||
                             (note.Sender?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true) ||
                             (note.SenderAddress?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true);
                if (!match) continue;
            }

            var message = ParseMessageNoteContent(note);
            if (message != null)
            {
                yield return message;
            }
        }
    }

    /// <summary>
    /// Splits an NSF archive into multiple sub-archives lazily to prevent memory overloads.
    /// </summary>
    /// <param name="maxBytesPerChunk">Maximum approximate size of each part file in bytes.</param>
    /// <param name="outputDirectory">Target directory to write output NSF files.</param>
    /// <param name="prefix">Filename prefix for generated files.</param>
    /// <returns>List of created NSF file paths.</returns>
    public List<string> SplitInto(long maxBytesPerChunk, string outputDirectory, string prefix = "nsf_part_")
    {
        Directory.CreateDirectory(outputDirectory);
        var paths = new List<string>();
        int chunkIndex = 1;
        string currentPath = Path.Combine(outputDirectory, $"{prefix}{chunkIndex:D4}.nsf");
        NsfWriter writer = new NsfWriter(currentPath, $"{DatabaseTitle} - Part {chunkIndex}");
        // NsfWriter writes only on Dispose, so the part's size is estimated from what was added.
        long chunkBytes = 0;

        try
        {
            foreach (var msg in EnumerateMessages())
            {
                bool exceedsLimit = writer.MessageCount > 0 && chunkBytes >= maxBytesPerChunk;
                if (exceedsLimit)
                {
                    writer.Dispose();
                    paths.Add(currentPath);
                    chunkIndex++;
                    chunkBytes = 0;
                    currentPath = Path.Combine(outputDirectory, $"{prefix}{chunkIndex:D4}.nsf");
                    writer = new NsfWriter(currentPath, $"{DatabaseTitle} - Part {chunkIndex}");
                }
                writer.AddMessage(msg);
                chunkBytes += 256 + Encoding.UTF8.GetByteCount(msg.Body ?? string.Empty) + msg.Attachments.Sum(a => a.Size);
            }
            writer.Dispose();
            if (File.Exists(currentPath) && !paths.Contains(currentPath))
            {
                paths.Add(currentPath);
            }
        }
        catch
        {
            writer?.Dispose();
            throw;
        }

        return paths;
    }

    /// <summary>
    /// Splits an NSF archive into files containing exactly <paramref name="messagesPerFile"/> emails.
    /// </summary>
    public List<string> SplitByCount(int messagesPerFile, string outputDirectory, string prefix = "nsf_chunk_")
    {
        Directory.CreateDirectory(outputDirectory);
        var paths = new List<string>();
        int chunkIndex = 1;
        int countInCurrentChunk = 0;
        string currentPath = Path.Combine(outputDirectory, $"{prefix}{chunkIndex:D4}.nsf");
        NsfWriter writer = new NsfWriter(currentPath, $"{DatabaseTitle} - Part {chunkIndex}");

        try
        {
            foreach (var msg in EnumerateMessages())
            {
                if (countInCurrentChunk >= messagesPerFile)
                {
                    writer.Dispose();
                    paths.Add(currentPath);
                    chunkIndex++;
                    countInCurrentChunk = 0;
                    currentPath = Path.Combine(outputDirectory, $"{prefix}{chunkIndex:D4}.nsf");
                    writer = new NsfWriter(currentPath, $"{DatabaseTitle} - Part {chunkIndex}");
                }
                writer.AddMessage(msg);
                countInCurrentChunk++;
            }
            writer.Dispose();
            if (File.Exists(currentPath) && !paths.Contains(currentPath))
            {
                paths.Add(currentPath);
            }
        }
        catch
        {
            writer?.Dispose();
            throw;
        }

        return paths;
    }

    /// <summary>
    /// Merges multiple NSF files lazily and writes them into a single destination NSF file.
    /// </summary>
    /// <param name="sourceNsfFiles">List of source NSF file paths.</param>
    /// <param name="targetNsfPath">Destination target NSF file path.</param>
    /// <param name="deduplicate">Whether to deduplicate messages sharing the same internet message ID.</param>
    /// <returns>Number of messages written to target NSF file.</returns>
    public static int Merge(IEnumerable<string> sourceNsfFiles, string targetNsfPath, bool deduplicate = true)
    {
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int count = 0;

        using var writer = new NsfWriter(targetNsfPath, "Merged NSF Archive");

        foreach (var sourcePath in sourceNsfFiles)
        {
            using var storage = NsfStorage.FromFile(sourcePath);
            foreach (var msg in storage.EnumerateMessages())
            {
                string msgId = !string.IsNullOrEmpty(msg.InternetMessageId)
                    ? msg.InternetMessageId
                    : $"{msg.Subject}_{msg.SenderEmailAddress}_{msg.DeliveryTime?.Ticks}";

                if (deduplicate && !seenIds.Add(msgId))
                {
                    continue;
                }

                writer.AddMessage(msg);
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Rewrites the source NSF lazily to a compacted target path (preserving data, clearing deleted slots).
    /// </summary>
    public void Compact(string targetNsfPath)
    {
        using var writer = new NsfWriter(targetNsfPath, DatabaseTitle);
        foreach (var msg in EnumerateMessages())
        {
            writer.AddMessage(msg);
        }
    }

    /// <summary>
    /// Lazily converts this NSF file into a PST file stream directly.
    /// </summary>
    /// <param name="targetPstPath">File path to write the destination PST container to.</param>
    /// <param name="rootFolderName">Root folder container sub-folder name.</param>
    public void ConvertToPst(string targetPstPath, string rootFolderName = "Lotus Notes Archive")
    {
        using var pst = Ixsazo.Mail.DataFile.OutlookDataFile.Create(targetPstPath, Ixsazo.Mail.Common.FileFormatVersion.Unicode, Ixsazo.Mail.Common.FileFormat.Pst);
        var folder = pst.RootFolder.AddSubFolder(rootFolderName, "IPF.Note");
        foreach (var message in EnumerateMessages())
        {
            folder.AddMessage(message);
        }
    }

    /// <summary>
    /// Lazily converts this NSF file into a Unix Mbox mailbox file.
    /// </summary>
    public void ConvertToMbox(string targetMboxPath)
    {
        using var mbox = Ixsazo.Mail.Mbox.MboxArchive.Create(targetMboxPath, null);
        foreach (var message in EnumerateMessages())
        {
            mbox.AddMessage(message);
        }
    }

    /// <summary>
    /// Lazily exports every message inside this NSF file to standalone MIME .eml files.
    /// </summary>
    /// <param name="outputDirectory">Target directory to export .eml files.</param>
    /// <param name="prefix">Filename prefix.</param>
    public int ExtractToEml(string outputDirectory, string prefix = "nsf_")
    {
        Directory.CreateDirectory(outputDirectory);
        int count = 0;
        foreach (var message in EnumerateMessages())
        {
            count++;
            string safeSubject = string.Concat(message.Subject?.Split(Path.GetInvalidFileNameChars()) ?? new[] { "email" });
            if (safeSubject.Length > 40) safeSubject = safeSubject.Substring(0, 40);
            string path = Path.Combine(outputDirectory, $"{prefix}{count:D5}_{safeSubject}.eml");
            File.WriteAllText(path, message.ToEml(), Encoding.UTF8);
        }
        return count;
    }

    private void LoadDatabase()
    {
        if (_stream.Length < 512)
        {
            // Empty or too small stream: treat as empty database
            return;
        }

        _stream.Seek(0, SeekOrigin.Begin);
        var header = _reader.ReadBytes(512);

        // Read title (bytes 0x10 - 0x90 of the header)
        int titleStart = 16;
        int titleEnd = 144;
        int actualTitleEnd = titleStart;
        while (actualTitleEnd < titleEnd && header[actualTitleEnd] != 0)
        {
            actualTitleEnd++;
        }

        if (actualTitleEnd > titleStart)
        {
            DatabaseTitle = Encoding.UTF8.GetString(header, titleStart, actualTitleEnd - titleStart).Trim();
        }

        // Scan and parse notes
        ScanNotes();
    }

    private void ScanNotes()
    {
        const int noteSlotSize = 256;
        const int headerOffset = 512;
        long fileLength = _stream.Length;
        long offset = headerOffset;

        while (offset + 66 <= fileLength)
        {
            _stream.Seek(offset, SeekOrigin.Begin);
            var prefix = _reader.ReadBytes(66);

            // Check for valid note block descriptor signature:
            // offset 0: note class (ushort), offset 6: note id (uint), offset 40: flags (ushort)
            ushort noteClass = BitConverter.ToUInt16(prefix, 0);
            uint noteId = BitConverter.ToUInt32(prefix, 6);
            ushort flags = BitConverter.ToUInt16(prefix, 40);

            bool isNonDiscardable = flags == 0x0001;
            bool isValidClass = noteClass == 1;

            if (isNonDiscardable || (isValidClass && noteId >= 0x800))
            {
                var note = ScanSingleNote(offset, noteId);
                if (note != null)
                {
                    _notes.Add(note);
                }
            }

            // Advance to the next slot boundary
            offset += noteSlotSize;
            if (offset % noteSlotSize != 0) offset = (offset / noteSlotSize + 1) * noteSlotSize;
        }
    }

    private NsfNoteInfo? ScanSingleNote(long offset, uint noteId)
    {
        try
        {
            // Read descriptor block of the note: items list
            _stream.Seek(offset + 66, SeekOrigin.Begin);

            var note = new NsfNoteInfo
            {
                NoteId = noteId,
                FileOffset = offset,
                Size = 66
            };

            // Read list of items in descriptor block
            while (_stream.Position + 6 < _stream.Length)
            {
                ushort itemType = _reader.ReadUInt16();
                ushort nameLength = _reader.ReadUInt16();
                ushort valueLength = _reader.ReadUInt16();

                if (nameLength == 0 || nameLength > 256 || valueLength > 65535 || _stream.Position + nameLength + valueLength > _stream.Length)
                {
                    break;
                }

                var nameBytes = _reader.ReadBytes(nameLength);
                var valueBytes = _reader.ReadBytes(valueLength);
                string itemName = Encoding.UTF8.GetString(nameBytes);

                note.Size += 6 + nameLength + valueLength;

                if (string.Equals(itemName, "Subject", StringComparison.OrdinalIgnoreCase))
                {
                    note.Subject = Encoding.UTF8.GetString(valueBytes).Trim();
                }
                else if (string.Equals(itemName, "From", StringComparison.OrdinalIgnoreCase))
                {
                    note.Sender = Encoding.UTF8.GetString(valueBytes).Trim();
                    note.SenderAddress = note.Sender;
                }
                else if (string.Equals(itemName, "SendTo", StringComparison.OrdinalIgnoreCase))
                {
                    string recipients = Encoding.UTF8.GetString(valueBytes).Trim();
                    note.Recipients.AddRange(recipients.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                }
                else if (string.Equals(itemName, "Date", StringComparison.OrdinalIgnoreCase) && valueBytes.Length >= 8)
                {
                    note.Date = NotesDate.FromBytes(valueBytes, 0);
                }
                else if (string.Equals(itemName, "MessageID", StringComparison.OrdinalIgnoreCase))
                {
                    note.MessageId = Encoding.UTF8.GetString(valueBytes).Trim();
                }
                else if (string.Equals(itemName, "$FILE", StringComparison.OrdinalIgnoreCase))
                {
                    note.HasAttachments = true;
                    note.AttachmentCount++;
                }

                // Stop at a slot boundary
                if (_stream.Position % 256 == 0)
                {
                    break;
                }
            }

            return note;
        }
        catch
        {
            return null;
        }
    }

    private Ixsazo.Mail.MailApi.OutlookMessage? ParseMessageNoteContent(NsfNoteInfo note)
    {
        try
        {
            _stream.Seek(note.FileOffset + 66, SeekOrigin.Begin);

            var message = new Ixsazo.Mail.MailApi.OutlookMessage
            {
                Subject = note.Subject,
                SenderEmailAddress = note.SenderAddress,
                SenderName = note.Sender,
                DeliveryTime = note.Date,
                ClientSubmitTime = note.Date,
                InternetMessageId = note.MessageId ?? $"NSFNOTE-{note.NoteId:X8}-{FallbackIdHash(note)}@{Environment.MachineName}.nsf.local"
            };

            foreach (var rec in note.Recipients)
            {
                message.Recipients.Add(new Ixsazo.Mail.MailApi.MailApiRecipient
                {
                    EmailAddress = rec,
                    DisplayName = rec,
                    RecipientType = Ixsazo.Mail.Common.MailApiRecipientType.To
                });
            }

            // Read items again to find body and attachments
            while (_stream.Position + 6 < _stream.Length)
            {
                ushort itemType = _reader.ReadUInt16();
                ushort nameLen = _reader.ReadUInt16();
                ushort valLen = _reader.ReadUInt16();

                if (nameLen == 0 || nameLen > 256 || valLen > 65535 || _stream.Position + nameLen + valLen > _stream.Length) break;

                var nameBytes = _reader.ReadBytes(nameLen);
                var valueBytes = _reader.ReadBytes(valLen);
                string itemName = Encoding.UTF8.GetString(nameBytes);

                if (string.Equals(itemName, "Body", StringComparison.OrdinalIgnoreCase))
                {
                    if (itemType == 0x0205) // Text
                    {
                        string text = Encoding.UTF8.GetString(valueBytes);
                        message.Body = text;
                    }
                    else if (itemType == 0x1900 && valueBytes.Length > 4) // RTF item
                    {
                        int rawLen = BitConverter.ToUInt16(valueBytes, 0);
                        int rtfLen = BitConverter.ToUInt16(valueBytes, 2);
                        if (valueBytes.Length >= 4 + rtfLen)
                        {
                            message.Body = Encoding.UTF8.GetString(valueBytes, 4, rtfLen);
                        }
                    }
                    else
                    {
                        message.Body = Encoding.UTF8.GetString(valueBytes);
                    }
                }
                else if (string.Equals(itemName, "$FILE", StringComparison.OrdinalIgnoreCase) && valueBytes.Length >= 32)
                {
                    byte fileNameLen = valueBytes[8];
                    byte compressionType = valueBytes[12];
                    string fileName = "attachment.bin";
                    if (fileNameLen > 0 && fileNameLen <= 12)
                    {
                        fileName = Encoding.UTF8.GetString(valueBytes, 20, fileNameLen).Trim();
                    }

                    uint uncompSize = BitConverter.ToUInt16(valueBytes, 18);
                    byte[] compressedData = new byte[valueBytes.Length - 32];
                    Buffer.BlockCopy(valueBytes, 32, compressedData, 0, compressedData.Length);

                    if (compressionType == 1 && uncompSize > 0) // LZ1
                    {
                        try
                        {
                            byte[] decompressed = new byte[uncompSize];
                            Lz1Decompressor.Decompress(compressedData, (uint)compressedData.Length, decompressed, uncompSize, 0);
                            compressedData = decompressed;
                        }
                        catch
                        {
                            // Fallback to raw data
                        }
                    }

                    message.Attachments.Add(new Ixsazo.Mail.MailApi.MailApiAttachment
                    {
                        FileName = fileName,
                        DisplayName = fileName,
                        Data = compressedData
                    });
                }

                if (_stream.Position % 256 == 0) break;
            }

            return message;
        }
        catch
        {
            return null;
        }
    }

    private static string FallbackIdHash(NsfNoteInfo note)
    {
        string key = $"{note.Subject}\n{note.SenderAddress}\n{note.Date?.Ticks}";
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Convert.ToHexString(hash, 0, 8);
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _reader.Dispose();
        if (!_leaveOpen)
        {
            _stream.Dispose();
        }
    }
}
