using System;
using System.Collections.Generic;
using Archives;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Mbox;

/// <summary>
/// One mbox file, opened for reading with <see cref="FromFile"/> or created for writing with
/// <see cref="Create"/>. Reading goes through <see cref="MboxReader"/> and writing through
/// <see cref="MboxStorageWriter"/>.
/// </summary>
public class MboxArchive : IDisposable
{
    private readonly MboxReader? reader;
    private readonly MboxStorageWriter? writer;

    private MboxArchive(MboxReader? reader, MboxStorageWriter? writer)
    {
        this.reader = reader;
        this.writer = writer;
    }

    /// <summary>
    /// Opens an existing mbox file for reading.
    /// </summary>
    public static MboxArchive FromFile(string filePath)
    {
        return new MboxArchive(MboxReader.OpenFile(filePath), null);
    }

    /// <summary>
    /// Creates (or overwrites) an mbox file for writing.
    /// </summary>
    public static MboxArchive Create(string filePath, MboxSaveOptions? options)
    {
        return new MboxArchive(null, new MboxStorageWriter(filePath, options));
    }

    /// <summary>
    /// Number of non-empty entries in the file.
    /// </summary>
    public int MessageCount => Reader.CountMessages();

    public IEnumerable<OutlookMessage> EnumerateMessages()
    {
        return Reader.ReadMessages();
    }

    public IEnumerable<MboxMessageSummary> EnumerateMessageInfo()
    {
        return Reader.ReadSummaries();
    }

    public void AddMessage(OutlookMessage message)
    {
        if (writer == null)
            throw new InvalidOperationException("The mbox archive was opened for reading.");
        writer.WriteMessage(message);
    }

    /// <summary>
    /// Writes the non-empty entries of this file to a new mbox file at <paramref name="targetPath"/>.
    /// </summary>
    public void Compact(string targetPath)
    {
        using var target = new MboxStorageWriter(targetPath);
        target.WriteMessages(Reader.ReadMessages());
    }

    private MboxReader Reader =>
        reader ?? throw new InvalidOperationException("The mbox archive was created for writing.");

    public void Dispose()
    {
        reader?.Dispose();
        writer?.Dispose();
    }
}
