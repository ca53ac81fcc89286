using System;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Exchange;

/// <summary>
/// Represents a summary of an Exchange email message.
/// </summary>
public class ExchangeMessageSummary
{
    private string itemId = string.Empty;
    private string changeKey = string.Empty;
    private string folderId = string.Empty;
    private string subject = string.Empty;
    private string internetMessageId = string.Empty;
    /// <summary>
    /// From and Sender start null and stay null unless assigned. Code reading them needs a null
    /// check, as ToString does for From.
    /// </summary>
    private MailAddress from;
    private MailAddress sender;
    /// <summary>
    /// The recipient collections are created per instance and have no setters. Callers add and
    /// remove addresses in place, and To, CC and Bcc are never null.
    /// </summary>
    private readonly MailAddressCollection toValue = new MailAddressCollection();
    private readonly MailAddressCollection ccValue = new MailAddressCollection();
    private readonly MailAddressCollection bccValue = new MailAddressCollection();
    /// <summary>
    /// Both dates default to the UTC time at construction, so a summary whose dates were never
    /// assigned reports its creation time. The setters store any DateTime as given, including ones
    /// whose Kind is Local or Unspecified, without conversion.
    /// </summary>
    private DateTime dateSent = DateTime.UtcNow;
    private DateTime dateReceived = DateTime.UtcNow;
    /// <summary>
    /// Size defaults to zero and accepts any long, including negative values.
    /// </summary>
    private long sizeValue;
    private bool isReadValue;
    private bool hasAttachmentsValue;
    /// <summary>
    /// The item class default comes from the string table, so a summary that is never populated
    /// still reports a class.
    /// </summary>
    private string itemClass = StringTables.StringTable.exe();

    /// <summary>
    /// Gets or sets the Exchange ItemId (unique identifier).
    /// </summary>
    public string UniqueUri
    {
        get => itemId;
        set => itemId = value;
    }

    /// <summary>
    /// Gets or sets the ChangeKey for optimistic concurrency.
    /// </summary>
    public string ChangeKey
    {
        get => changeKey;
        set => changeKey = value;
    }

    /// <summary>
    /// Gets or sets the parent folder ID.
    /// </summary>
    public string ParentFolderUri
    {
        get => folderId;
        set => folderId = value;
    }

    /// <summary>
    /// Gets or sets the message subject.
    /// </summary>
    public string Subject
    {
        get => subject;
        set => subject = value;
    }

    /// <summary>
    /// Gets or sets the internet message ID.
    /// </summary>
    public string MessageId
    {
        get => internetMessageId;
        set => internetMessageId = value;
    }

    /// <summary>
    /// Gets or sets the sender address.
    /// </summary>
    public MailAddress From
    {
        get => from;
        set => from = value;
    }

    /// <summary>
    /// Gets or sets the sender field.
    /// </summary>
    public MailAddress Sender
    {
        get => sender;
        set => sender = value;
    }

    /// <summary>
    /// Gets the recipients.
    /// </summary>
    public MailAddressCollection To => toValue;

    /// <summary>
    /// Gets the CC recipients.
    /// </summary>
    public MailAddressCollection CC => ccValue;

    /// <summary>
    /// Gets the BCC recipients.
    /// </summary>
    public MailAddressCollection Bcc => bccValue;

    /// <summary>
    /// Gets or sets the date sent.
    /// </summary>
    public DateTime Date
    {
        get => dateSent;
        set => dateSent = value;
    }

    /// <summary>
    /// Gets or sets the date received.
    /// </summary>
    public DateTime InternalDate
    {
        get => dateReceived;
        set => dateReceived = value;
    }

    /// <summary>
    /// Gets or sets the message size in bytes.
    /// </summary>
    public long Size
    {
        get => sizeValue;
        set => sizeValue = value;
    }

    /// <summary>
    /// Gets or sets a value indicating whether the message has been read.
    /// </summary>
    public bool IsRead
    {
        get => isReadValue;
        set => isReadValue = value;
    }

    /// <summary>
    /// Gets or sets a value indicating whether the message has attachments.
    /// </summary>
    public bool HasAttachments
    {
        get => hasAttachmentsValue;
        set => hasAttachmentsValue = value;
    }

    /// <summary>
    /// Gets or sets the Exchange item class.
    /// </summary>
    public string MessageClass
    {
        get => itemClass;
        set => itemClass = value;
    }

    /// <summary>
    /// Returns a string representation of the message summary.
    /// </summary>
    public override string ToString()
    {
        // A null From falls back to a string-table placeholder rather than throwing. A null
        // Subject interpolates as an empty string. Date is formatted with a string-table format
        // and no format provider, so the output follows the current culture.
        return $"{StringTables.StringTable.fdw()}{Subject}{StringTables.StringTable.fsd()}{From?.Address ?? StringTables.StringTable.fse()}{StringTables.StringTable.exu()}{Date.ToString(StringTables.StringTable.eyo())}{StringTables.StringTable.evx()}";
    }
}
