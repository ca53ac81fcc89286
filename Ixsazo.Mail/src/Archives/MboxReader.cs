/*
 * Splits an mbox-style stream into records, each starting at a line that begins with the marker
 * prefix from StringTable.evh(). Every public reader goes through TryReadRecord, which shares the
 * StreamReader and the read-ahead pendingLine. ReadMessages, ReadSummaries, CountMessages and
 * SplitIntoFiles call Rewind first, so each one restarts from the top when the stream can seek.
 * ReadNextMessage does not rewind, so it carries on from wherever the last read stopped. Records
 * with empty content are skipped, and they do not count toward the summary index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mbox;
using StringTables;

namespace Archives;

internal class MboxReader : IDisposable
{
    private readonly Stream stream;
    /// <summary>
    /// Copied from the options once; Dispose checks it to decide whether to close the reader and
    /// the stream.
    /// </summary>
    private readonly bool leaveOpen;
    private readonly MboxLoadOptions options;
    private readonly StreamReader reader;
    private bool disposed;
    /// <summary>
    /// Holds a marker line that was read ahead and has not been consumed yet. Rewind clears it
    /// when the stream can seek.
    /// </summary>
    private string? pendingLine;

    public Stream BaseStream => stream;

    public MboxReader(Stream stream, MboxLoadOptions? options = null)
    {
        this.stream = stream ?? throw new ArgumentNullException(StringTable.etq());
        this.options = options ?? new MboxLoadOptions();
        leaveOpen = this.options.LeaveOpen;
        // The StreamReader detects a byte order mark, uses a 64 KiB buffer and leaves the stream
        // open itself; Dispose closes the stream according to leaveOpen.
        reader = new StreamReader(this.stream, this.options.PreferredEncoding, true, 65536, true);
    }

    public static MboxReader OpenFile(string filePath, MboxLoadOptions? options = null)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException(StringTable.fha(), filePath);

        // FileShare.ReadWrite lets other processes keep writing the file while it is read, and
        // SequentialScan suits the single forward pass.
        return new MboxReader(
            new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, FileOptions.SequentialScan),
            options);
    }

    public static MboxReader Open(Stream stream, MboxLoadOptions? options = null)
    {
        return new MboxReader(stream, options);
    }

    public static MboxReader OpenWithLeaveOpen(Stream stream, bool leaveOpen)
    {
        return new MboxReader(stream, new MboxLoadOptions { LeaveOpen = leaveOpen });
    }

    public IEnumerable<OutlookMessage> ReadMessages()
    {
        // On a stream that cannot seek, nothing is reset, and enumeration carries on from the
        // current position.
        Rewind();

        while (TryReadRecord(out var content, out _))
        {
            if (string.IsNullOrEmpty(content)) continue;
            yield return OutlookMessage.FromEml(content);
        }
    }

    /// <summary>
    /// Returns null both at the end of the stream and for a record with empty content, so null
    /// alone does not show that the reader is exhausted.
    /// </summary>
    public OutlookMessage? ReadNextMessage()
    {
        if (TryReadRecord(out var content, out _))
        {
            if (!string.IsNullOrEmpty(content))
                return OutlookMessage.FromEml(content);
            return null;
        }
        return null;
    }

    public IEnumerable<MboxMessageSummary> ReadSummaries()
    {
        Rewind();
        int index = 0;

        // contentOffset is stream.Position right after the marker is read, and contentLength is
        // the character count of the rebuilt content.
        while (TryReadRecord(out var content, out var fromLine, out var contentOffset, out var contentLength))
        {
            if (string.IsNullOrEmpty(content)) continue;

            var summary = new MboxMessageSummary
            {
                EntryId = index.ToString(StringTable.ezo()),
                ContentOffset = contentOffset,
                ContentLength = contentLength,
                FromMarker = fromLine ?? string.Empty
            };

            using (var headerReader = new StringReader(content))
            {
                string? headerLine;
                // Stops at the first empty line, which TryReadRecord writes for the header/body
                // separator, or at the end of the content, so body text is never parsed as a
                // header.
                while (!string.IsNullOrEmpty(headerLine = headerReader.ReadLine()))
                {
                    int colon = headerLine.IndexOf(':');
                    // Skips lines with no colon, or with a colon in the first position, because
                    // they have no header name.
                    if (colon <= 0) continue;

                    string name = headerLine.Substring(0, colon).Trim();
                    string value = headerLine.Substring(colon + 1).Trim();
                    // A repeated header name overwrites the earlier value, so the last occurrence
                    // wins.
                    summary.Headers[name] = value;

                    if (string.Equals(name, StringTable.fcy(), StringComparison.OrdinalIgnoreCase))
                        summary.Subject = value;
                    else if (string.Equals(name, StringTable.fcz(), StringComparison.OrdinalIgnoreCase))
                        summary.From = value;
                    else if (string.Equals(name, StringTable.fan(), StringComparison.OrdinalIgnoreCase))
                        summary.To = value;
                    else if (string.Equals(name, StringTable.fao(), StringComparison.OrdinalIgnoreCase))
                        summary.Cc = value;
                    else if (string.Equals(name, StringTable.fap(), StringComparison.OrdinalIgnoreCase))
                        summary.Bcc = value;
                    else if (string.Equals(name, StringTable.fdc(), StringComparison.OrdinalIgnoreCase))
                        summary.MessageId = value;
                    else if (string.Equals(name, StringTable.ffy(), StringComparison.OrdinalIgnoreCase)
                             && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                        summary.Date = date;
                }

                // The index advances only for records that are yielded, so EntryId values are 0,
                // 1, 2 … with no gaps.
                index++;
                yield return summary;
            }
        }
    }

    public int CountMessages()
    {
        int count = 0;
        // Goes through ReadSummaries, so it rewinds and parses the headers of every record just to
        // count them.
        foreach (var _ in ReadSummaries())
        {
            count++;
        }
        return count;
    }

    public List<string> SplitIntoFiles(long maxChunkSize, string outputDirectory, string filePrefix = "chunk_")
    {
        if (maxChunkSize <= 0)
            throw new ArgumentOutOfRangeException(StringTable.fhb());

        Directory.CreateDirectory(outputDirectory);
        var files = new List<string>();
        Rewind();

        int fileIndex = 1;
        long written = 0;
        StreamWriter? writer = null;
        try
        {
            while (TryReadRecord(out var content, out var fromLine))
            {
                if (string.IsNullOrEmpty(content)) continue;

                byte[] bytes = options.PreferredEncoding.GetBytes(
                    fromLine + StringTable.fhc() + content + StringTable.fhc());

                // Opens a new file for the first record, or when this record would push a
                // non-empty chunk past the limit. With a limit of 100 and records of 60 and 60
                // bytes, the second record goes to file 2. A single record larger than the limit
                // still gets a file of its own, because written is 0.
                if (writer == null || (written + bytes.Length > maxChunkSize && written > 0))
                {
                    writer?.Dispose();
                    string path = Path.Combine(outputDirectory,
                        $"{filePrefix}{fileIndex.ToString(StringTable.ett())}{StringTable.evf()}");
                    files.Add(path);
                    writer = new StreamWriter(
                        new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536),
                        options.PreferredEncoding);
                    fileIndex++;
                    // The counter resets per file; fileIndex starts at 1 and is formatted with
                    // StringTable.ett().
                    written = 0;
                }

                writer.WriteLine(fromLine);
                using (var lines = new StringReader(content))
                {
                    // Body lines that the read unescaped get the writer's prefix back, so they are
                    // not taken for markers when the chunk is read.
                    bool inBody = false;
                    string? line;
                    while ((line = lines.ReadLine()) != null)
                    {
                        if (inBody && options.UnescapeFromMarker)
                            line = MboxStorageWriter.EscapeMarkerLine(line);
                        // The flag is set after the escape check, so the separator line and header
                        // lines are never escaped, matching the reader's rules.
                        inBody |= string.IsNullOrWhiteSpace(line);
                        writer.WriteLine(line);
                    }
                }
                writer.WriteLine();
                // Adds the encoded size of the marker plus content that was measured before
                // writing.
                written += bytes.Length;
            }
        }
        finally
        {
            writer?.Dispose();
        }

        return files;
    }

    private void Rewind()
    {
        // Seeking back also drops the StreamReader's buffer and any pending marker, otherwise
        // stale text would be returned first.
        if (stream.CanSeek)
        {
            stream.Position = 0;
            reader.DiscardBufferedData();
            pendingLine = null;
        }
    }

    private bool TryReadRecord(out string? content, out string? fromLine)
    {
        return TryReadRecord(out content, out fromLine, out _, out _);
    }

    private bool TryReadRecord(out string? content, out string? fromLine, out long contentOffset, out long contentLength)
    {
        content = null;
        fromLine = null;
        contentOffset = 0;
        contentLength = 0;

        // A marker read ahead by the previous call is used first, so that record starts there.
        string? line = pendingLine ?? reader.ReadLine();
        pendingLine = null;
        // A leading U+FEFF is stripped from each line so that a byte order mark does not hide a
        // marker.
        if (line != null && line.StartsWith('\uFEFF'))
            line = line.Substring(1);

        // Any text before the first marker is discarded.
        while (line != null && !line.StartsWith(StringTable.evh(), StringComparison.Ordinal))
        {
            line = reader.ReadLine();
            if (line != null && line.StartsWith('\uFEFF'))
                line = line.Substring(1);
        }

        if (line == null)
            return false;

        fromLine = line;
        contentOffset = stream.CanSeek ? stream.Position : 0;

        var builder = new StringBuilder();
        bool inBody = false;
        while ((line = reader.ReadLine()) != null)
        {
            if (line.StartsWith('\uFEFF'))
                line = line.Substring(1);

            if (line.StartsWith(StringTable.evh(), StringComparison.Ordinal))
            {
                // The next marker ends this record and is kept for the following call.
                pendingLine = line;
                break;
            }

            if (!inBody)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    inBody = true;
                    // A whitespace-only separator is stored as an empty line, which ReadSummaries
                    // relies on to find the end of the headers.
                    builder.AppendLine(string.Empty);
                }
                else
                {
                    builder.AppendLine(line);
                }
            }
            else if (options.UnescapeFromMarker && line.StartsWith(StringTable.fhd(), StringComparison.Ordinal))
            {
                // Only body lines are unescaped; the first character of a line starting with
                // StringTable.fhd() is dropped.
                builder.AppendLine(line.Substring(1));
            }
            else
            {
                builder.AppendLine(line);
            }
        }

        content = builder.ToString();
        contentLength = builder.Length;
        return true;
    }

    public void Dispose()
    {
        // Repeated calls do nothing; with leaveOpen set, neither the reader nor the stream is
        // closed.
        if (disposed) return;
        disposed = true;
        if (!leaveOpen)
        {
            reader.Dispose();
            stream.Dispose();
        }
    }
}
