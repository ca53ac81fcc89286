namespace Ixsazo.Mail.DataFile;

/// <summary>
/// Display names of the standard folders.
/// </summary>
public static class KnownFolderNames
{
    public const string Inbox = "Inbox";
    public const string SentItems = "Sent Items";
    public const string DeletedItems = "Deleted Items";
    public const string Drafts = "Drafts";
    public const string Outbox = "Outbox";
    public const string JunkEmail = "Junk Email";
    public const string Calendar = "Calendar";
    public const string Contacts = "Contacts";
    public const string Tasks = "Tasks";
    public const string Notes = "Notes";
    public const string Journal = "Journal";
}

/// <summary>
/// Container classes of folders by the items they hold.
/// </summary>
public static class KnownContainerClasses
{
    public const string Note = "IPF.Note";
    public const string Appointment = "IPF.Appointment";
    public const string Contact = "IPF.Contact";
    public const string Task = "IPF.Task";
    public const string StickyNote = "IPF.StickyNote";
    public const string Journal = "IPF.Journal";
}

/// <summary>
/// Fixed node ids of the store.
/// </summary>
public enum NodeIds : uint
{
    /// <summary>The IPM subtree, the root of the user's folders.</summary>
    Subtree = 32802
}

/// <summary>
/// Message classes and folder names that pick typed items out of folders.
/// </summary>
internal static class CommonStrings
{
    public const string msg_IpfNote = "IPF.Note";
    public const string msg_Appointment = "IPM.Appointment";
    public const string msg_Event = "IPM.Schedule.Meeting";
    public const string type_Calendar = "Calendar";
    public const string msg_Contact = "IPM.Contact";
    public const string msg_DistList = "IPM.DistList";
    public const string type_Contact = "Contact";
}
