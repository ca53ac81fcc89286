using System;
using System.Collections.Generic;
using System.Text;

namespace Ixsazo.Mail.Mbox;

/// <summary>
/// Options for writing an mbox stream.
/// </summary>
public class MboxSaveOptions
{
    /// <summary>
    /// Leaves the stream open when the writer is disposed.
    /// </summary>
    public bool LeaveOpen { get; init; }

    /// <summary>
    /// Text encoding of the written stream: UTF-8 without a byte order mark by default.
    /// </summary>
    public Encoding Encoding { get; set; } = new UTF8Encoding(false);

    /// <summary>
    /// Body lines that start with the message marker are escaped.
    /// </summary>
    public bool FromShouldBeEscaped { get; set; } = true;
}

/// <summary>
/// Options for reading an mbox stream.
/// </summary>
public class MboxLoadOptions
{
    /// <summary>
    /// Leaves the stream open when the reader is disposed.
    /// </summary>
    public bool LeaveOpen { get; init; }

    /// <summary>
    /// Encoding used where the stream has no byte order mark.
    /// </summary>
    public Encoding PreferredEncoding { get; set; } = new UTF8Encoding(false);

    /// <summary>
    /// Removes the escape from body lines that start with the escaped marker.
    /// </summary>
    public bool UnescapeFromMarker { get; set; } = true;
}

/// <summary>
/// The headers and position of one message in an mbox stream.
/// </summary>
public class MboxMessageSummary
{
    public string EntryId { get; set; } = string.Empty;
    public string FromMarker { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string Cc { get; set; } = string.Empty;
    public string Bcc { get; set; } = string.Empty;
    public string MessageId { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public long ContentOffset { get; set; }
    public long ContentLength { get; set; }
    public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
