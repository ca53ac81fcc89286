using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Exchange;

/// <summary>
/// Represents mailbox information from Exchange/EWS.
/// </summary>
public class ExchangeMailboxInfo
{
    /// <summary>
    /// MailboxUri starts empty. The parameterless constructor leaves it empty until a caller
    /// assigns it.
    /// </summary>
    private string ewsUrl = string.Empty;
    /// <summary>
    /// Each folder default is read from the string table once per instance when it is constructed.
    /// Neither constructor changes these, so only the setters can override them.
    /// </summary>
    private string root = StringTables.StringTable.ftf();
    private string inbox = StringTables.StringTable.fqp();
    private string sentItems = StringTables.StringTable.fqq();
    private string drafts = StringTables.StringTable.fqs();
    private string deletedItems = StringTables.StringTable.fqt();
    private string outbox = StringTables.StringTable.fqv();
    private string junkEmail = StringTables.StringTable.ftg();
    private string calendar = StringTables.StringTable.fth();
    private string contacts = StringTables.StringTable.fti();
    private string tasks = StringTables.StringTable.ftj();
    private string notes = StringTables.StringTable.ftk();
    private string journal = StringTables.StringTable.ftl();

    /// <summary>
    /// Gets or sets the EWS mailbox URL.
    /// </summary>
    public string MailboxUri
    {
        get => ewsUrl;
        // None of the setters in this class validate their value. Null or empty strings are stored
        // as given and returned unchanged by the getters.
        set => ewsUrl = value;
    }

    /// <summary>
    /// Gets or sets the root folder ID.
    /// </summary>
    public string RootUri
    {
        get => root;
        set => root = value;
    }

    /// <summary>
    /// Gets or sets the inbox folder ID.
    /// </summary>
    public string InboxUri
    {
        get => inbox;
        set => inbox = value;
    }

    /// <summary>
    /// Gets or sets the sent items folder ID.
    /// </summary>
    public string SentItemsUri
    {
        get => sentItems;
        set => sentItems = value;
    }

    /// <summary>
    /// Gets or sets the drafts folder ID.
    /// </summary>
    public string DraftsUri
    {
        get => drafts;
        set => drafts = value;
    }

    /// <summary>
    /// Gets or sets the deleted items folder ID.
    /// </summary>
    public string DeletedItemsUri
    {
        get => deletedItems;
        set => deletedItems = value;
    }

    /// <summary>
    /// Gets or sets the outbox folder ID.
    /// </summary>
    public string OutboxUri
    {
        get => outbox;
        set => outbox = value;
    }

    /// <summary>
    /// Gets or sets the junk email folder ID.
    /// </summary>
    public string JunkEmailUri
    {
        get => junkEmail;
        set => junkEmail = value;
    }

    /// <summary>
    /// Gets or sets the calendar folder ID.
    /// </summary>
    public string CalendarUri
    {
        get => calendar;
        set => calendar = value;
    }

    /// <summary>
    /// Gets or sets the contacts folder ID.
    /// </summary>
    public string ContactsUri
    {
        get => contacts;
        set => contacts = value;
    }

    /// <summary>
    /// Gets or sets the tasks folder ID.
    /// </summary>
    public string TasksUri
    {
        get => tasks;
        set => tasks = value;
    }

    /// <summary>
    /// Gets or sets the notes folder ID.
    /// </summary>
    public string NotesUri
    {
        get => notes;
        set => notes = value;
    }

    /// <summary>
    /// Gets or sets the journal folder ID.
    /// </summary>
    public string JournalUri
    {
        get => journal;
        set => journal = value;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ExchangeMailboxInfo"/> class.
    /// </summary>
    public ExchangeMailboxInfo()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ExchangeMailboxInfo"/> class with the specified URL.
    /// </summary>
    /// <param name="mailboxUri">The EWS mailbox URL.</param>
    public ExchangeMailboxInfo(string mailboxUri)
    {
        // Only the mailbox URL is set here. Every folder ID keeps its string-table default. A null
        // argument is stored without a check.
        MailboxUri = mailboxUri;
    }
}
