using Ixsazo.Mail.Clients.Graph;
using Ixsazo.Mail.DataFile;

namespace Ixsazo.Mail.Clients.Sync;

/// <summary>Names the synchronizer matches server folders against, and the defaults of the folders it creates.</summary>
internal static class ComplianceResources
{
    /// <summary>Well-known server folder names, lower case as they are compared.</summary>
    internal static class WellKnownFolders
    {
        public const string Inbox = KnownFolders.Inbox;
        public const string SentItems = KnownFolders.SentItems;
        /// <summary>The sent label of Gmail-style mailboxes.</summary>
        public const string SentMail = "sent";
        public const string Drafts = KnownFolders.Drafts;
        public const string DeletedItems = KnownFolders.DeletedItems;
        /// <summary>The trash label of Gmail-style mailboxes.</summary>
        public const string TrashBin = "trash";
        public const string Outbox = KnownFolders.Outbox;
    }

    /// <summary>Defaults for folders created in a data file.</summary>
    internal static class DataFileDefaults
    {
        /// <summary>The container class of a mail folder, as DataFolder gives by default.</summary>
        public const string ContainerMessageClass = KnownContainerClasses.Note;
    }
}
