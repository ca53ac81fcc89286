using System;
using System.Collections.Generic;
using System.IO;
using StringTables;

namespace Ixsazo.Mail.MailApi;

/// <summary>
/// Attachment model. ContentType and Content are aliases of MimeTag and Data and share their
/// storage.
/// </summary>
public class MailApiAttachment
{
    /// <summary>
    /// Display-only attachment name.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Actual attachment file name.
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Attachment extension, including the leading dot when available.
    /// </summary>
    public string Extension { get; set; } = string.Empty;

    /// <summary>
    /// Defines MIME tag of the attachment.
    /// </summary>
    public string MimeTag { get; set; } = "application/octet-stream";

    /// <summary>
    /// Attachment content type (alias for MimeTag).
    /// </summary>
    public string ContentType
    {
        get => MimeTag;
        set => MimeTag = value;
    }

    /// <summary>
    /// Defines binary data that is saved when attachment is saved.
    /// </summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Binary attachment content.
    /// </summary>
    public byte[] Content
    {
        get => Data;
        set => Data = value;
    }

    /// <summary>
    /// Attachment size in bytes; 0 when Data was set to null.
    /// </summary>
    public int Size => Data?.Length ?? 0;

    /// <summary>
    /// Defines properties of the attachment.
    /// </summary>
    public Dictionary<uint, MailApiProperty> Properties { get; } = new();

    public MailApiAttachment()
    {
    }

    public MailApiAttachment(string fileName, byte[]? data, string? mimeTag = null)
    {
        // Only the file name is kept, without its directory. For example, a path ending in
        // dir/report.pdf gives FileName "report.pdf" and Extension ".pdf".
        FileName = Path.GetFileName(fileName);
        DisplayName = FileName;
        Extension = Path.GetExtension(fileName);
        // Null data becomes an empty array, so Size is 0 instead of throwing.
        Data = data ?? Array.Empty<byte>();
        MimeTag = mimeTag ?? "application/octet-stream";
    }

    public void SetProperty(MailApiProperty property)
    {
        if (property is null) return;
        // A property with the same Tag replaces the earlier one. A null property is ignored.
        Properties[property.Tag] = property;
    }

    public MailApiProperty? GetProperty(uint tag)
        => Properties.TryGetValue(tag, out var value) ? value : null;

    public static MailApiAttachment FromFile(string filePath)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException(StringTable.fhg(), filePath);

        // The whole file is loaded into memory.
        byte[] data = File.ReadAllBytes(filePath);
        return new MailApiAttachment(Path.GetFileName(filePath), data, null);
    }

    public void Save(string destinationPath)
    {
        // Any existing file at the destination is overwritten.
        File.WriteAllBytes(destinationPath, Data);
    }

    public void Save(Stream targetStream)
    {
        if (targetStream == null)
            throw new ArgumentNullException(StringTable.fhh());

        // The attachment is written at the stream's current position. The stream is neither
        // flushed nor closed here.
        targetStream.Write(Data, 0, Data.Length);
    }

    public override string ToString()
        => $"{DisplayName}{StringTable.exu()}{Size}{StringTable.fhi()}{MimeTag}{StringTable.evx()}";
}
