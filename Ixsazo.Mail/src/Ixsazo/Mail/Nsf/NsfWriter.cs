using System.Text;
using Ixsazo.Mail.MailApi;
using StringTables;

namespace Ixsazo.Mail.Nsf;

/// <summary>
/// Writes Lotus Notes NSF (Notes Storage Facility) database files.
///
/// The file is laid out as:
///
///   1. Header block (512 bytes)
///   2. Title summary block, padded to a multiple of 256 bytes
///   3. Design summary block, padded to a multiple of 256 bytes
///   4. One summary block per message, padded to a multiple of 256 bytes
/// </summary>
public class NsfWriter : IDisposable
{
    /// <summary>
    /// The header buffer is written whole, so every field offset used in Flush must stay below this
    /// size.
    /// </summary>
    private const int HeaderSize = 512;
    private const int SummaryHeaderSize = 66;
    /// <summary>
    /// Every summary block is zero-padded so the next one starts on a multiple of this value; for
    /// example, a block of 300 bytes gets 212 bytes of padding to reach 512.
    /// </summary>
    private const int BlockAlignment = 256;
    private const ushort TextItemType = 256;
    private const ushort DateTimeItemType = 4;
    private const ushort RichTextItemType = 6400;
    private const ushort BinaryItemType = 768;

    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly BinaryWriter _writer;
    private readonly string _databaseTitle;
    /// <summary>
    /// Messages are only buffered here; nothing reaches the stream until Flush or Dispose runs.
    /// </summary>
    private readonly List<OutlookMessage> _messages = [];
    private bool _disposed;

    /// <summary>
    /// Number of messages added.
    /// </summary>
    public int MessageCount => _messages.Count;

    /// <summary>
    /// Creates a new NSF writer that writes to a file.
    /// </summary>
    /// <param name="filePath">Path to the output NSF file.</param>
    /// <param name="databaseTitle">Title of the NSF database.</param>
    public NsfWriter(string filePath, string databaseTitle = "Lotus Notes Database")
        : this(new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None), false, databaseTitle)
    {
    }

    /// <summary>
    /// Creates a new NSF writer that writes to a stream.
    /// </summary>
    /// <param name="stream">Output stream.</param>
    /// <param name="leaveOpen">Whether to leave the stream open when disposing.</param>
    /// <param name="databaseTitle">Title of the NSF database.</param>
    public NsfWriter(Stream stream, bool leaveOpen = false, string databaseTitle = "Lotus Notes Database")
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        _leaveOpen = leaveOpen;
        _databaseTitle = databaseTitle;
        // The writer is opened with leaveOpen so disposing it never closes the stream; closing the
        // stream is governed separately by _leaveOpen in Dispose.
        _writer = new BinaryWriter(_stream, Encoding.UTF8, true);
    }

    /// <summary>
    /// Adds a mail message to be written to the NSF database.
    /// </summary>
    /// <param name="message">The message to add.</param>
    public void AddMessage(OutlookMessage message)
    {
        // Rejecting null here keeps Flush from failing part-way through a file on a null entry.
        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        _messages.Add(message);
    }

    /// <summary>
    /// Writes a message to the NSF database. Alias for <see cref="AddMessage"/>.
    /// </summary>
    /// <param name="message">The message to write.</param>
    public void WriteMessage(OutlookMessage message) => AddMessage(message);

    /// <summary>
    /// Writes all messages to the NSF file.
    /// </summary>
    public void Flush()
    {
        // Returning once disposed keeps a second Flush after Dispose from writing to a closed
        // stream.
        if (_disposed)
        {
            return;
        }

        // Each call rewrites the file from offset 0, so calling Flush twice writes the same layout
        // again rather than appending.
        _stream.Seek(0, SeekOrigin.Begin);

        // ── 1. NSF Header (512 bytes) ──────────────────────────────────────
        byte[] header = new byte[HeaderSize];

        header[0] = 0x1A;
        header[1] = 0;
        header[2] = 0x2B;
        header[3] = 0;

        // The creation field depends on the current UTC ticks, so two flushes never produce
        // byte-identical headers.
        ulong creationData = (ulong)(DateTime.UtcNow.Ticks ^ -8852546344990707712L);
        BitConverter.TryWriteBytes(header.AsSpan(4, 8), creationData);

        byte[] titleBytes = Encoding.UTF8.GetBytes(_databaseTitle);
        // The title field holds at most 128 bytes, from 0x10 up to 0x90 where the dates begin; a
        // longer UTF-8 title is cut, possibly in the middle of a multibyte character.
        int titleLen = Math.Min(titleBytes.Length, 128);
        Buffer.BlockCopy(titleBytes, 0, header, 0x10, titleLen);

        byte[] dateBytes = NotesDate.ToBytes(DateTime.UtcNow);
        Buffer.BlockCopy(dateBytes, 0, header, 0x90, 8);
        Buffer.BlockCopy(dateBytes, 0, header, 0x98, 8);

        // The count includes the title and design blocks, so three messages store 5.
        BitConverter.TryWriteBytes(header.AsSpan(0xC8, 4), (uint)(_messages.Count + 2));

        _writer.Write(header);  // exactly 512 bytes

        // ── 2. Title summary block ────────────────────────────────────────
        WriteTitleBlock();

        // ── 3. Design summary block ───────────────────────────────────────
        WriteDesignBlock();

        // ── 4. Per-message blocks ─────────────────────────────────────────
        uint noteId = 2048;
        // Note ids are given out in the order messages were added, starting at 2048.
        foreach (OutlookMessage message in _messages)
        {
            WriteMessageBlock(noteId++, message);
        }

        // BinaryWriter buffers, so this flush is needed before the caller reads or closes the
        // stream.
        _writer.Flush();
    }

    // ── Block writers ───────────────────────────────────────────────────────

    private void WriteTitleBlock()
    {
        long blockStart = _stream.Position;

        byte[] body = new byte[SummaryHeaderSize];
        BitConverter.TryWriteBytes(body.AsSpan(0, 2), (ushort)1);
        BitConverter.TryWriteBytes(body.AsSpan(0x06, 4), 2u);
        BitConverter.TryWriteBytes(body.AsSpan(0x28, 2), (ushort)2);

        _writer.Write(body);
        WriteTextItem(StringTable.fdi(), _databaseTitle);

        long written = _stream.Position - blockStart;
        // The outer modulo makes the padding 0 when the block already ends on a boundary, instead
        // of a full extra 256 bytes.
        long pad = (BlockAlignment - (written % BlockAlignment)) % BlockAlignment;
        _writer.Write(new byte[pad]);
    }

    private void WriteDesignBlock()
    {
        long blockStart = _stream.Position;

        byte[] body = new byte[SummaryHeaderSize];
        BitConverter.TryWriteBytes(body.AsSpan(0, 2), (ushort)1);
        BitConverter.TryWriteBytes(body.AsSpan(0x06, 4), 64u);
        BitConverter.TryWriteBytes(body.AsSpan(0x28, 2), (ushort)8);

        _writer.Write(body);
        WriteTextItem(StringTable.fdi(), StringTable.fdj());
        WriteTextItem(StringTable.fdk(), StringTable.fdl());

        long written = _stream.Position - blockStart;
        long pad = (BlockAlignment - (written % BlockAlignment)) % BlockAlignment;
        _writer.Write(new byte[pad]);
    }

    /// <summary>
    /// Each optional item is written only when its value is present, so the number of items varies
    /// from message to message even though the header count field stays 1.
    /// </summary>
    private void WriteMessageBlock(uint noteId, OutlookMessage message)
    {
        long blockStart = _stream.Position;

        byte[] body = new byte[SummaryHeaderSize];
        BitConverter.TryWriteBytes(body.AsSpan(0, 2), (ushort)1);
        BitConverter.TryWriteBytes(body.AsSpan(0x02, 4), 0u);   // reserved
        BitConverter.TryWriteBytes(body.AsSpan(0x06, 4), noteId);
        BitConverter.TryWriteBytes(body.AsSpan(0x0A, 8), 0ul);  // unique signature
        BitConverter.TryWriteBytes(body.AsSpan(0x28, 2), (ushort)1);

        _writer.Write(body);

        WriteTextItem(StringTable.fdm(), StringTable.fdn());

        if (!string.IsNullOrEmpty(message.Subject))
        {
            WriteTextItem(StringTable.fcy(), message.Subject);
        }

        if (!string.IsNullOrEmpty(message.SenderEmailAddress))
        {
            WriteTextItem(StringTable.fcz(), message.SenderEmailAddress);
        }

        if (message.Recipients.Count > 0)
        {
            // Recipients without an address are dropped, and the rest are joined with ',' into a
            // single text item, as NsfStorage splits them.
            List<string> recs = [];
            foreach (MailApiRecipient r in message.Recipients)
            {
                if (!string.IsNullOrEmpty(r.EmailAddress))
                {
                    recs.Add(r.EmailAddress);
                }
            }

            if (recs.Count > 0)
            {
                WriteTextItem(StringTable.fda(), string.Join(",", recs));
            }
        }

        if (message.DeliveryTime.HasValue)
        {
            WriteDateTimeItem(StringTable.fdb(), message.DeliveryTime.Value);
        }

        if (!string.IsNullOrEmpty(message.InternetMessageId))
        {
            WriteTextItem(StringTable.fdc(), message.InternetMessageId);
        }

        if (!string.IsNullOrEmpty(message.BodyHtml) || !string.IsNullOrEmpty(message.Body))
        {
            // Plain text is preferred, and HTML is written only when there is no plain body.
            string bodyContent = !string.IsNullOrEmpty(message.Body) ? message.Body : message.BodyHtml;
            WriteBodyItem(bodyContent);
        }

        if (message.Attachments.Count > 0)
        {
            foreach (MailApiAttachment attachment in message.Attachments)
            {
                WriteAttachmentItem(attachment);
            }
        }

        long written = _stream.Position - blockStart;
        long pad = (BlockAlignment - (written % BlockAlignment)) % BlockAlignment;
        _writer.Write(new byte[pad]);
    }

    // ── Item-level writers ──────────────────────────────────────────────────

    private void WriteTextItem(string itemName, string value)
    {
        byte[] nameBytes = Encoding.UTF8.GetBytes(itemName);
        byte[] valueBytes = Encoding.UTF8.GetBytes(value);

        _writer.Write(TextItemType);
        // Lengths are stored as ushort, so a name or value longer than 65535 bytes gets a wrapped
        // length while all of its bytes are still written.
        _writer.Write((ushort)nameBytes.Length);
        _writer.Write((ushort)valueBytes.Length);
        _writer.Write(nameBytes);
        _writer.Write(valueBytes);
    }

    private void WriteDateTimeItem(string itemName, DateTime value)
    {
        byte[] nameBytes = Encoding.UTF8.GetBytes(itemName);
        byte[] valueBytes = NotesDate.ToBytes(value);

        _writer.Write(DateTimeItemType);
        _writer.Write((ushort)nameBytes.Length);
        _writer.Write((ushort)valueBytes.Length);
        _writer.Write(nameBytes);
        _writer.Write(valueBytes);
    }

    private void WriteBodyItem(string content)
    {
        byte[] nameBytes = Encoding.UTF8.GetBytes(StringTable.fdh());
        byte[] contentBytes = Encoding.UTF8.GetBytes(content);
        // Content past what the 16-bit length fields can describe is cut.
        if (contentBytes.Length > ushort.MaxValue - 4)
        {
            contentBytes = contentBytes.AsSpan(0, ushort.MaxValue - 4).ToArray();
        }

        // The four extra bytes are the segment marker and the content length written after the
        // name.
        int totalValueLength = contentBytes.Length + 4;

        _writer.Write(RichTextItemType);
        _writer.Write((ushort)nameBytes.Length);
        _writer.Write((ushort)totalValueLength);
        _writer.Write(nameBytes);

        _writer.Write((ushort)1);                       // 2-byte segment marker
        _writer.Write((ushort)contentBytes.Length);     // 2-byte content length
        _writer.Write(contentBytes);
    }

    private void WriteAttachmentItem(MailApiAttachment attachment)
    {
        string filename = attachment.FileName ?? "attachment.bin";
        byte[] nameBytes = Encoding.UTF8.GetBytes(StringTable.fdd());
        byte[] fileData = attachment.Data ?? Array.Empty<byte>();
        // Data past what the 16-bit item length can describe is cut.
        if (fileData.Length > ushort.MaxValue - 32)
        {
            fileData = fileData.AsSpan(0, ushort.MaxValue - 32).ToArray();
        }

        // The 32 covers the descriptor header written ahead of the file data.
        int totalValueLength = fileData.Length + 32;

        _writer.Write(BinaryItemType);
        _writer.Write((ushort)nameBytes.Length);
        _writer.Write((ushort)totalValueLength);
        _writer.Write(nameBytes);

        byte[] descHeader = new byte[32];
        descHeader[0] = 0x03;
        descHeader[12] = 0;
        BitConverter.TryWriteBytes(descHeader.AsSpan(4, 4), (uint)fileData.Length);
        // The size at 18 holds 16 bits (the data is cut to fit them); the file name starts at 20.
        BitConverter.TryWriteBytes(descHeader.AsSpan(18, 2), (ushort)fileData.Length);

        byte[] fnBytes = Encoding.UTF8.GetBytes(filename);
        // Only the first 12 UTF-8 bytes of the file name are stored, and their count goes at byte
        // 8.
        int fnLen = Math.Min(fnBytes.Length, 12);
        descHeader[8] = (byte)fnLen;
        Buffer.BlockCopy(fnBytes, 0, descHeader, 20, fnLen);

        _writer.Write(descHeader);
        _writer.Write(fileData);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Flush runs before _disposed is set; doing it in the other order would make Flush return
        // early without writing anything.
        Flush();
        _disposed = true;

        _writer.Dispose();
        if (!_leaveOpen)
        {
            _stream.Dispose();
        }
    }
}
