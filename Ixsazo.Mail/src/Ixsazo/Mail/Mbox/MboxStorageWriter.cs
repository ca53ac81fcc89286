/*
 * Writes messages to a stream in the mbox-style layout that MboxReader reads back. Each message
 * becomes a marker line built from the sender and a date, then its EML text, with an empty line
 * after it. When options.FromShouldBeEscaped is set, body lines that could be taken for markers
 * are prefixed through EscapeMarkerLine, which MboxReader.SplitIntoFiles also uses. The writer is
 * flushed after every message, and Dispose flushes again before closing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;
using StringTables;

namespace Ixsazo.Mail.Mbox;

public class MboxStorageWriter : IDisposable
{
    private readonly Stream stream;
    private readonly bool leaveOpen;
    private readonly MboxSaveOptions options;
    private readonly StreamWriter writer;
    private bool disposed;

    public Stream BaseStream => stream;

    public MboxStorageWriter(Stream stream, MboxSaveOptions? options = null)
    {
        this.stream = stream ?? throw new ArgumentNullException(StringTable.etq());
        this.options = options ?? new MboxSaveOptions();
        leaveOpen = this.options.LeaveOpen;
        // The StreamWriter itself leaves the stream open; Dispose closes both according to
        // leaveOpen.
        writer = new StreamWriter(this.stream, this.options.Encoding, 65536, true);
    }

    public MboxStorageWriter(Stream stream, bool leaveOpen)
        : this(stream, new MboxSaveOptions { LeaveOpen = leaveOpen })
    {
    }

    public MboxStorageWriter(string filePath, MboxSaveOptions? options = null)
        : this(new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read, 65536), options)
    {
        // Runs after the chained constructor and replaces the option's value, so a FileStream
        // created here is always closed on Dispose.
        leaveOpen = false;
    }

    public string WriteMessage(OutlookMessage message)
    {
        return WriteMessage(message, out _);
    }

    public string WriteMessage(MailMessage message)
    {
        return WriteMessage(message.ToMapiMessage(), out _);
    }

    public string WriteMessage(MailMessage message, out string fromMarker)
    {
        return WriteMessage(message.ToMapiMessage(), out fromMarker);
    }

    public string WriteMessage(OutlookMessage message, out string fromMarker)
    {
        if (message == null)
            throw new ArgumentNullException(StringTable.eut());

        // An empty or whitespace sender is replaced by StringTable.fhe(), so the marker always has
        // a sender part.
        string sender = string.IsNullOrWhiteSpace(message.SenderEmailAddress)
            ? StringTable.fhe()
            : message.SenderEmailAddress;
        // Delivery time is used first, then client submit time, then the current UTC time,
        // formatted with the invariant culture.
        DateTime date = message.DeliveryTime ?? message.ClientSubmitTime ?? DateTime.UtcNow;
        string dateText = date.ToString(StringTable.ext(), CultureInfo.InvariantCulture);

        fromMarker = StringTable.evh() + sender + StringTable.ffx() + dateText;
        writer.WriteLine(fromMarker);

        using (var reader = new StringReader(message.ToEml()))
        {
            bool inBody = false;
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (!inBody)
                {
                    // The first whitespace-only line ends the headers and is written as an empty
                    // line; header lines are never escaped.
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        inBody = true;
                        writer.WriteLine();
                    }
                    else
                    {
                        writer.WriteLine(line);
                    }
                }
                else if (options.FromShouldBeEscaped)
                {
                    // The reader removes the prefix again when UnescapeFromMarker is set.
                    writer.WriteLine(EscapeMarkerLine(line));
                }
                else
                {
                    writer.WriteLine(line);
                }
            }

            // An empty line closes the message, and the flush pushes the message to the stream at
            // once.
            writer.WriteLine();
            writer.Flush();
            return fromMarker;
        }
    }

    /// <summary>
    /// Adds a prefix to a body line that could be read as a new entry's marker.
    /// </summary>
    internal static string EscapeMarkerLine(string line)
    {
        // Lines that start with the marker prefix StringTable.evh(), or with StringTable.fhd(),
        // get StringTable.fdg() put in front; all other lines are returned unchanged.
        return line.StartsWith(StringTable.evh(), StringComparison.Ordinal)
            || line.StartsWith(StringTable.fhd(), StringComparison.Ordinal)
            ? StringTable.fdg() + line
            : line;
    }

    public void WriteMessages(IEnumerable<OutlookMessage> messages)
    {
        if (messages == null)
            throw new ArgumentNullException(StringTable.fhf());

        foreach (var message in messages)
        {
            // A null element reaches WriteMessage and throws there, after any earlier messages
            // have already been written.
            WriteMessage(message);
        }
    }

    public void Flush()
    {
        writer.Flush();
        stream.Flush();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Flushes even when leaveOpen is set, so buffered text reaches a stream that the caller
        // keeps using.
        Flush();
        if (!leaveOpen)
        {
            writer.Dispose();
            stream.Dispose();
        }
    }
}
