/*
 * Represents one note as an id, class, timestamp and ordered item list, and converts it to a
 * MailMessage. Each message field is filled by trying several item names in a fixed order, matched
 * case-insensitively, and the first one found supplies the value. Attachments come from object or
 * file items when the options ask for them, and header-like items are copied into the message
 * headers.
 */
using System.Text;
using Ixsazo.Mail.DataFile.Nsf;
using Ixsazo.Mail.MailApi;
using Ixsazo.Mail.Mime;

namespace Archives;

internal sealed class NsfNote
{
    public uint NoteId { get; set; }
    public ushort NoteClass { get; set; } = 1;
    public ulong Timestamp { get; set; }
    public List<NsfItem> Items { get; } = [];

    /// <summary>
    /// Returns the first item matching the name in any case, decoded with AsString's UTF-8 default;
    /// null when nothing matches, which lets callers chain fallbacks with ??.
    /// </summary>
    public string? GetItemText(string name)
    {
        foreach (NsfItem item in Items)
        {
            if (string.Equals(item.Text, name, StringComparison.OrdinalIgnoreCase)) { return item.AsString(); }
        }

        return null;
    }

    public NsfItem? GetItem(string name)
    {
        foreach (NsfItem item in Items)
        {
            if (string.Equals(item.Text, name, StringComparison.OrdinalIgnoreCase)) { return item; }
        }

        return null;
    }

    public MailMessage? ToMailMessage(NsfLoadOptions? options = null)
    {
        options ??= new NsfLoadOptions();

        MailMessage message = new MailMessage();
        // A later name is tried only when an earlier item is absent; an item that exists but
        // decodes to empty text returns "" and ends the chain.
        string subject = GetItemText("Subject") ?? GetItemText("ReplaceSubject") ?? GetItemText("Subj") ?? string.Empty;
        message.Subject = subject;

        // Only a non-empty value becomes the sender, reduced to its bare address first.
        string? from = GetItemText("From") ?? GetItemText("Principal") ?? GetItemText("Sender");
        if (!string.IsNullOrEmpty(from)) { message.From = new MailAddress(NormalizeAddress(from)); }

        string? to = GetItemText("SendTo") ?? GetItemText("To") ?? GetItemText("Recipients");
        if (!string.IsNullOrEmpty(to)) { AddAddresses(message.To, to); }

        string? cc = GetItemText("CopyTo") ?? GetItemText("CC") ?? GetItemText("CopyToPerson");
        if (!string.IsNullOrEmpty(cc)) { AddAddresses(message.CC, cc); }

        string? bcc = GetItemText("BlindCopyTo") ?? GetItemText("BCC") ?? GetItemText("BlindCopyToPerson");
        if (!string.IsNullOrEmpty(bcc)) { AddAddresses(message.Bcc, bcc); }

        string? messageId = GetItemText("InternetMessageID") ?? GetItemText("$InternetMessageID") ?? GetItemText("MessageID");
        if (!string.IsNullOrEmpty(messageId)) { message.MessageId = messageId; }

        // Here a name whose item exists but whose date cannot be read still falls through, because
        // AsDateTime returns null rather than an empty value.
        DateTime? date = GetItem("PostedDate")?.AsDateTime() ?? GetItem("$Created")?.AsDateTime() ?? GetItem("$CreatedTime")?.AsDateTime() ?? GetItem("DeliveredDate")?.AsDateTime();
        if (date != null) { message.Date = date.Value; }

        string body = GetItemText("Body") ?? GetItemText("$Body") ?? GetItemText("RichText") ?? string.Empty;
        message.Body = body;

        string? html = GetItemText("HTMLBody") ?? GetItemText("$HTMLBody");
        // The plain Body is set either way, so a note with both items carries both bodies.
        if (!string.IsNullOrEmpty(html))
        {
            message.HtmlBody = html;
            message.IsBodyHtml = true;
        }

        if (options.LoadAttachments)
        {
            foreach (NsfItem item in Items)
            {
                // The name is formed by removing "$FILE" (case-sensitive) and every "$", so
                // "$FILEreport.pdf" becomes "report.pdf"; a bare "$FILE" becomes empty and is
                // named from the running count, for example "attachment1.bin".
                if (item.ItemType == NsfItemType.Object || item.Text.StartsWith("$FILE", StringComparison.OrdinalIgnoreCase))
                {
                    string name = item.Text.Replace("$FILE", string.Empty).Replace("$", string.Empty);
                    if (string.IsNullOrWhiteSpace(name) || name == "$FILE") { name = "attachment" + (message.Attachments.Count + 1) + ".bin"; }
                    MailApiAttachment attachment = new MailApiAttachment(name, item.RawBytes, null);
                    message.Attachments.Add(attachment);
                }
            }
        }

        foreach (NsfItem item in Items)
        {
            // Underscores in the item name become hyphens for the header key, a later item with
            // the same key overwrites an earlier one, and only these values are decoded with the
            // configured encoding.
            if (item.Text.StartsWith("RFC822Header", StringComparison.OrdinalIgnoreCase) || item.Text.StartsWith("MIMEHeader", StringComparison.OrdinalIgnoreCase) || string.Equals(item.Text, "InternetHeaders", StringComparison.OrdinalIgnoreCase))
            {
                string normalized = item.Text.Replace('_', '-');
                message.Headers[normalized] = item.AsString(options.Encoding);
            }
        }

        return message;
    }

    private static string NormalizeAddress(string value)
    {
        // "Name <address>" gives the address between the angle brackets.
        int open = value.LastIndexOf('<');
        // The last pair of brackets is used, so "Ann" <a@x> gives a@x; without brackets only the
        // surrounding whitespace, quotes and brackets are removed.
        int close = value.LastIndexOf('>');
        if (open >= 0 && close > open) { value = value.Substring(open + 1, close - open - 1); }
        return value.Trim().Trim('"', '<', '>');
    }

    /// <summary>
    /// Splits on both ";" and ","; ";" is the separator AsString uses when joining text lists. For
    /// example "a@x; B &lt;b@y&gt;" adds a@x and b@y, and pieces that normalize to blank are
    /// dropped.
    /// </summary>
    private static void AddAddresses(MailAddressCollection collection, string value)
    {
        string[] parts = value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in parts)
        {
            string normalized = NormalizeAddress(part);
            if (!string.IsNullOrWhiteSpace(normalized)) { collection.Add(normalized); }
        }
    }
}
