using System;

namespace Ixsazo.Mail.Clients.Imap
{
    /// <summary>Event arguments that report messages added to or removed from a monitored folder.</summary>
    public class ImapMonitoringEventArgs : EventArgs
    {
        /// <summary>The folder name associated with this event.</summary>
        private readonly string folderName;

        /// <summary>Messages that were added to the folder (in this batch).</summary>
        private readonly ImapMessageInfo[] newMessages;

        /// <summary>Messages that were deleted from the folder (in this batch).</summary>
        private readonly ImapMessageInfo[] deletedMessages;

        /// <summary>Gets the name of the folder to which this event relates.</summary>
        public string FolderName => folderName;

        /// <summary>Gets an array of new messages detected in this batch. May be empty but never <see langword="null"/>.</summary>
        public ImapMessageInfo[] NewMessages => newMessages;

        /// <summary>Gets an array of deleted messages detected in this batch. May be empty but never <see langword="null"/>.</summary>
        public ImapMessageInfo[] DeletedMessages => deletedMessages;

        /// <summary>Initializes a new instance of the <see cref="ImapMonitoringEventArgs"/> class.</summary>
        /// <param name="folderName">The folder name associated with this event.</param>
        /// <param name="newMessages">New messages detected in this batch (nullable).</param>
        /// <param name="deletedMessages">Deleted messages detected in this batch (nullable).</param>
        public ImapMonitoringEventArgs(string folderName, ImapMessageInfo[] newMessages = null, ImapMessageInfo[] deletedMessages = null)
        {
            // Null inputs become empty values, so handlers can enumerate without null checks.
            this.folderName = folderName ?? string.Empty;
            // Array.Empty returns a shared instance, so an empty array here must not be used as a
            // per-event identity.
            this.newMessages = newMessages ?? Array.Empty<ImapMessageInfo>();
            this.deletedMessages = deletedMessages ?? Array.Empty<ImapMessageInfo>();
        }
    }
}
