/*
 * Opens a mail archive packed as a ZIP and, in one pass over its entries, builds a folder tree
 * from each entry's path and records a summary for every XML entry whose root is an emailMessage
 * element. Folders are created on demand by GetFolder and shared through _roots, so entries in the
 * same folder path land in one OlmFolder. ExtractMapiMessage later reopens the entry named in a
 * summary, parses it again and maps its child elements, recipients and base64 attachments onto an
 * OutlookMessage. The ZIP stays open for the archive's lifetime, so summaries can only be expanded
 * before Dispose.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Olm;

/// <summary>
/// Reads an OLM archive: a ZIP whose message entries lie at
/// "Accounts/&lt;account&gt;/&lt;year&gt;/&lt;month&gt;/&lt;folder path&gt;/&lt;n&gt;.xml", each holding one
/// &lt;emailMessage&gt; element. Folders and message summaries are read when it opens; full
/// messages on demand.
/// </summary>
public sealed class OlmArchive : IDisposable
{
    /// <summary>
    /// Index of the first folder name after "Accounts", the account and two further segments; in
    /// "Accounts/acc/y/m/Inbox/Work/1.xml" the seven parts give folder names at indexes 4 and 5,
    /// Inbox and Work.
    /// </summary>
    private const int FolderPathStart = 4;

    private readonly ZipArchive _zip;
    private readonly List<OlmFolder> _roots = new();

    private OlmArchive(Stream stream)
    {
        _zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        // Advances only for accepted messages, so EntryId is the position of the message among the
        // valid ones in entry order.
        int index = 0;
        foreach (var entry in _zip.Entries)
        {
            // Removing empty parts keeps doubled or trailing slashes from producing empty folder
            // names.
            string[] parts = entry.FullName.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // At least one folder name plus the file name is required, so "Accounts/acc/y/m/1.xml"
            // with five parts is skipped, as are non-.xml entries and entries outside Accounts,
            // all matched case-insensitively.
            if (parts.Length <= FolderPathStart + 1 || !parts[0].Equals("Accounts", StringComparison.OrdinalIgnoreCase)
                || !entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                continue;
            // Each entry is parsed in full while opening; an unreadable entry is skipped before
            // any folder is created for it.
            var element = ReadMessageElement(entry);
            if (element == null) continue;

            // Skip 4 then Take the remaining count minus one drops the file name; seven parts give
            // Skip 4, Take 2.
            OlmFolder folder = GetFolder(parts.Skip(FolderPathStart).Take(parts.Length - FolderPathStart - 1).ToArray());
            // The message class falls back to "IPM.Note" when missing or empty, and the date
            // prefers receivedTime over sentOn; ZipEntryPath is the key ExtractMapiMessage uses to
            // find the entry again.
            folder.AddMessageInfo(new OlmMessageSummary
            {
                EntryId = (index++).ToString(CultureInfo.InvariantCulture),
                Subject = Text(element, "subject"),
                SenderAddress = Text(element, "sender"),
                SenderName = Text(element, "senderName"),
                MessageClass = Text(element, "messageClass") is { Length: > 0 } messageClass ? messageClass : "IPM.Note",
                Date = Date(element, "receivedTime") ?? Date(element, "sentOn"),
                HasAttachments = element.Element("attachments")?.Elements("attachment").Any() ?? false,
                ZipEntryPath = entry.FullName,
                FolderPath = folder.Path
            });
        }
    }

    /// <summary>
    /// The ZIP is made with leaveOpen false, so the file stream is closed when the archive is
    /// disposed.
    /// </summary>
    public static OlmArchive FromFile(string filePath)
        => new OlmArchive(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read));

    /// <summary>
    /// The top-level folders; each holds its sub-folders.
    /// </summary>
    public IEnumerable<OlmFolder> FolderHierarchy => _roots;

    /// <summary>
    /// Loads the full message of a summary; null when its entry is missing or unreadable.
    /// </summary>
    public OutlookMessage? ExtractMapiMessage(OlmMessageSummary summary)
    {
        if (summary == null) throw new ArgumentNullException(nameof(summary));
        // Looks the entry up by its exact full name; a vanished entry or unreadable XML yields
        // null.
        var entry = _zip.GetEntry(summary.ZipEntryPath);
        var element = entry == null ? null : ReadMessageElement(entry);
        if (element == null) return null;

        // MessageClass is taken from the summary, which already carries the "IPM.Note" default.
        var message = new OutlookMessage
        {
            Subject = Text(element, "subject"),
            SenderEmailAddress = Text(element, "sender"),
            SenderName = Text(element, "senderName"),
            Body = Text(element, "body"),
            MessageClass = summary.MessageClass
        };
        // BodyHtml and InternetMessageId are set only when non-empty, leaving the message's own
        // values otherwise.
        string html = Text(element, "bodyHTML");
        if (html.Length > 0) message.BodyHtml = html;
        string messageId = Text(element, "messageId");
        if (messageId.Length > 0) message.InternetMessageId = messageId;
        message.ClientSubmitTime = Date(element, "sentOn");
        message.DeliveryTime = Date(element, "receivedTime");

        foreach (var r in element.Element("recipients")?.Elements("recipient") ?? Enumerable.Empty<XElement>())
        {
            // The type attribute is parsed case-insensitively into the recipient enum; a missing
            // or unknown value becomes To.
            var type = Enum.TryParse<Common.MailApiRecipientType>((string?)r.Attribute("type"), true, out var t) ? t : Common.MailApiRecipientType.To;
            message.Recipients.Add(new MailApiRecipient(Text(r, "emailAddress"), Text(r, "name"), type));
        }
        foreach (var a in element.Element("attachments")?.Elements("attachment") ?? Enumerable.Empty<XElement>())
        {
            // A missing data element gives an empty string and so an empty byte array; text that
            // is not base64 makes Convert.FromBase64String throw a FormatException out of this
            // method; an empty mimeType becomes null.
            message.Attachments.Add(new MailApiAttachment(Text(a, "fileName"), Convert.FromBase64String(Text(a, "data")),
                Text(a, "mimeType") is { Length: > 0 } mime ? mime : null));
        }
        return message;
    }

    /// <summary>
    /// Walks the names from the top, reusing a folder when one matches and creating it otherwise;
    /// ["Inbox","Work"] yields paths "Inbox" and "Inbox/Work".
    /// </summary>
    private OlmFolder GetFolder(string[] names)
    {
        OlmFolder? folder = null;
        string path = string.Empty;
        foreach (string name in names)
        {
            path = path.Length == 0 ? name : path + "/" + name;
            OlmFolder? next = folder == null
                ? _roots.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                : folder.GetSubFolder(name);
            if (next == null)
            {
                // The archive is set before the folder joins its parent, which copies it on.
                next = new OlmFolder(name, path) { Archive = this };
                if (folder == null) _roots.Add(next);
                else folder.AddSubFolder(next);
            }
            folder = next;
        }
        // The constructor always passes at least one name, so folder is set by the loop.
        return folder!;
    }

    private static XElement? ReadMessageElement(ZipArchiveEntry entry)
    {
        try
        {
            using var stream = entry.Open();
            var root = XDocument.Load(stream).Root;
            // Only the local name is compared, so an emailMessage root in any XML namespace is
            // accepted.
            return root != null && root.Name.LocalName == "emailMessage" ? root : null;
        }
        catch (System.Xml.XmlException)
        {
            // Only malformed XML is turned into null; other exceptions from opening the entry
            // propagate.
            return null;
        }
    }

    /// <summary>
    /// A missing element gives an empty string; Value joins all descendant text.
    /// </summary>
    private static string Text(XElement element, string name) => element.Element(name)?.Value ?? string.Empty;

    /// <summary>
    /// Only this exact pattern parses, without fractions or offset, giving a DateTime of
    /// unspecified kind; any other text or a missing element gives null.
    /// </summary>
    private static DateTime? Date(XElement element, string name)
        => DateTime.TryParseExact(Text(element, name), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Closes the ZIP and its file, after which summaries can no longer be expanded.
    /// </summary>
    public void Dispose() => _zip.Dispose();
}
