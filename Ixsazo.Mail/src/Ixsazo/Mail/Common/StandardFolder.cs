// ReSharper disable InconsistentNaming
namespace Ixsazo.Mail.Common;

/// <summary>Well-known standard folders.</summary>
public enum StandardFolder
{
    /// <summary>Top information store.</summary>
    TopInformationStore = 0,

    /// <summary>Inbox.</summary>
    Inbox = 1,

    /// <summary>Sent items.</summary>
    SentItems = 2,

    /// <summary>Deleted items.</summary>
    DeletedItems = 3,

    /// <summary>Drafts.</summary>
    Drafts = 4,

    /// <summary>Outbox.</summary>
    Outbox = 5,

    /// <summary>Junk email.</summary>
    JunkEmail = 6,

    /// <summary>Calendar.</summary>
    Calendar = 7,

    /// <summary>Contacts.</summary>
    Contacts = 8,

    /// <summary>Tasks.</summary>
    Tasks = 9,

    /// <summary>Notes.</summary>
    Notes = 10,

    /// <summary>Journal.</summary>
    Journal = 11
}
