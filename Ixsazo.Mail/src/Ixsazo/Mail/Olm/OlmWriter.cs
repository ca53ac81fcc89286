/*
 * Builds a ZIP archive that holds one XML document per message, plus an optional categories
 * document. The ZipArchive is opened in Create mode with leaveOpen set to true, so whether the
 * underlying stream gets closed is decided by this class. Each AddMessage call turns one
 * OutlookMessage into an emailMessage element and writes it straight away to its own new entry.
 * Categories are only collected in a list and are written when the writer is disposed. The archive
 * is only complete once Dispose has run, because disposing the ZipArchive is what finishes the
 * ZIP.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Olm;

/// <summary>
/// Creates an OLM archive from a collection of <see cref="OutlookMessage"/> objects.
///
/// Usage:
/// <code>
/// using var writer = new OlmWriter("output.olm");
/// writer.AddMessage("Inbox", message1);
/// writer.AddMessage("Inbox/Archive", message2);
/// // writer is disposed → archive is flushed and closed
/// </code>
/// </summary>
public class OlmWriter : IDisposable
{
    private readonly Stream _zipStream;
    private readonly bool   _leaveOpen;
    private readonly ZipArchive _zip;
    private readonly List<OlmItemCategory> _categories = new();
    /// <summary>
    /// Counter shared by all folders and starting at 1, so every message entry gets a distinct
    /// number and name, even when several messages go to the same folder.
    /// </summary>
    private int _folderCounter = 1;
    private bool _disposed;

    /// <summary>Create a writer that outputs to a stream.</summary>
    public OlmWriter(Stream stream, bool leaveOpen = false)
    {
        _zipStream = stream ?? throw new ArgumentNullException(nameof(stream));
        _leaveOpen = leaveOpen;
        // The ZipArchive never closes the stream itself; Dispose closes it afterwards only when
        // _leaveOpen is false.
        _zip       = new ZipArchive(_zipStream, ZipArchiveMode.Create, leaveOpen: true);
    }

    /// <summary>Create a writer that outputs to a file (creates or overwrites).</summary>
    public OlmWriter(string filePath)
        : this(new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None),
               leaveOpen: false) { }

    // -----------------------------------------------------------------------
    // Public API
    // -----------------------------------------------------------------------

    /// <summary>Add a category (colour + name) to the archive.</summary>
    public void AddCategory(string name, string color)
    {
        _categories.Add(new OlmItemCategory(name, color));
    }

    /// <summary>
    /// Add a message to the archive under the given folder path.
    /// <param name="category">Optional category name to assign to this item.</param>
    /// </summary>
    public void AddMessage(string folderPath, OutlookMessage message, string? category = null)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));
        // A null path becomes "Inbox", backslashes become slashes, and outer slashes are dropped,
        // e.g. "\Inbox\Archive\" becomes "Inbox/Archive".
        var folder = (folderPath ?? "Inbox").Replace('\\', '/').Trim('/');
        // For example, the third message added overall, filed under "Inbox", is written to
        // "Accounts/Account1/2021/1/Inbox/3.xml".
        var entryPath = $"Accounts/Account1/2021/1/{folder}/{_folderCounter}.xml";
        _folderCounter++;
        
        var messageEl = new XElement("emailMessage",
            new XElement("subject",      message.Subject        ?? string.Empty),
            new XElement("sender",       message.SenderEmailAddress ?? string.Empty),
            new XElement("senderName",   message.SenderName     ?? string.Empty),
            new XElement("body",         message.Body           ?? string.Empty),
            new XElement("messageClass", message.MessageClass   ?? "IPM.Note"),
            new XElement("messageId",    message.InternetMessageId ?? string.Empty)
        );

        // Category
        if (!string.IsNullOrEmpty(category))
            messageEl.Add(new XElement("categories", new XElement("category", category)));

        if (!string.IsNullOrEmpty(message.BodyHtml))
            messageEl.Add(new XElement("bodyHTML", message.BodyHtml));

        // Timestamps are written to whole seconds, with no offset or DateTimeKind recorded.
        if (message.ClientSubmitTime.HasValue)
            messageEl.Add(new XElement("sentOn",
                message.ClientSubmitTime.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));

        if (message.DeliveryTime.HasValue)
            messageEl.Add(new XElement("receivedTime",
                message.DeliveryTime.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));
        
        
        // Recipients
        if (message.Recipients.Count > 0)
        {
            var recipientsEl = new XElement("recipients");
            foreach (var r in message.Recipients)
            {
                // The recipient type is written as the enum member's name, taken from ToString.
                recipientsEl.Add(new XElement("recipient",
                    new XAttribute("type", r.RecipientType.ToString()),
                    new XElement("name",         r.DisplayName    ?? string.Empty),
                    new XElement("emailAddress", r.EmailAddress   ?? string.Empty)
                ));
            }
            messageEl.Add(recipientsEl);
        }

        // Attachments
        if (message.Attachments.Count > 0)
        {
            var attachmentsEl = new XElement("attachments");
            foreach (var a in message.Attachments)
            {
                // The entry name falls back from FileName to DisplayName, and then to "attachment"
                // when both are blank or whitespace.
                var attName = !string.IsNullOrWhiteSpace(a.FileName)    ? a.FileName
                            : !string.IsNullOrWhiteSpace(a.DisplayName) ? a.DisplayName
                            : "attachment";
                // A null Data array is written as an empty Base64 string, not left out.
                attachmentsEl.Add(new XElement("attachment",
                    new XElement("fileName", attName),
                    new XElement("mimeType", a.MimeTag),
                    new XElement("data",     Convert.ToBase64String(a.Data ?? Array.Empty<byte>()))
                ));
            }
            messageEl.Add(attachmentsEl);
        }

        // Write top-level XML
        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            messageEl);

        // Create ZIP Entry
        var entry = _zip.CreateEntry(entryPath, CompressionLevel.Optimal);
        // The entry stream is disposed when this method returns; in Create mode only one entry may
        // be open at a time, so it has to close before the next CreateEntry call.
        using var s = entry.Open();
        doc.Save(s);
    }

    private void WriteCategoriesXml()
    {
        var root = new XElement("categories");
        foreach (var c in _categories)
        {
            root.Add(new XElement("userCategory",
                new XAttribute("name",  c.Name),
                new XAttribute("color", c.Color)));
        }
        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            root);

        // Fixed entry name; it is only created when at least one category was added.
        var entry = _zip.CreateEntry("Local/Categories.xml", CompressionLevel.Optimal);
        using var s = entry.Open();
        doc.Save(s);
    }

    // -----------------------------------------------------------------------
    // IDisposable — flush categories, close ZIP
    // -----------------------------------------------------------------------

    public void Dispose()
    {
        // Makes a second call do nothing, so the ZIP and stream are not disposed twice.
        if (_disposed) return;
        _disposed = true;
        
        // Write categories before closing the ZIP
        if (_categories.Count > 0)
            WriteCategoriesXml();

        // This must come after WriteCategoriesXml, since no entries can be added once the
        // ZipArchive is disposed.
        _zip.Dispose();
        if (!_leaveOpen) _zipStream.Dispose();
    }
}
