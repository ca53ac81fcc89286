namespace Ixsazo.Mail.MailApi;

/// <summary>Outlook item types.</summary>
public enum MailApiItemType
{
    /// <summary>Unknown item type.</summary>
    None,

    /// <summary>Message item with email functions.</summary>
    Message,

    /// <summary>Contact with contact functions.</summary>
    Contact,

    /// <summary>Calendar event with calendar functions.</summary>
    Calendar,

    /// <summary>Distribution list with member functions.</summary>
    DistList,

    /// <summary>Journal entry.</summary>
    Journal,

    /// <summary>Post or note item.</summary>
    Note,

    /// <summary>Task item with task functions.</summary>
    Task
}
