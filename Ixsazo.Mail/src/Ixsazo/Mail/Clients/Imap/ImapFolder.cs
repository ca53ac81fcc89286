using System.Linq;

namespace Ixsazo.Mail.Clients.Imap
{
    /// <summary>
    /// Mutable summary of one mailbox; every property is a plain read/write wrapper over its field,
    /// so no value is validated or kept consistent with the others.
    /// </summary>
    public class ImapFolder
    {
        public string Name { get => _name; set => _name = value; }

        public bool Selectable { get => _selectable; set => _selectable = value; }

        public bool HasChildren { get => _hasChildren; set => _hasChildren = value; }

        /// <summary>
        /// Counts are plain ints with no range check, so a negative value set by a caller is stored
        /// and returned as is.
        /// </summary>
        public int TotalMessageCount { get => _totalMessageCount; set => _totalMessageCount = value; }

        public int RecentMessageCount { get => _recentMessageCount; set => _recentMessageCount = value; }

        public int UnseenMessageCount { get => _unseenMessageCount; set => _unseenMessageCount = value; }

        /// <summary>
        /// Widened to long so any unsigned 32-bit UID value fits without overflow.
        /// </summary>
        public long UidValidity { get => _uidValidity; set => _uidValidity = value; }

        public long UidNext { get => _uidNext; set => _uidNext = value; }

        public bool ReadOnly { get => _readOnly; set => _readOnly = value; }

        /// <summary>The mailbox name (e.g. "INBOX" or "Sent").</summary>
        private string _name = string.Empty;

        /// <summary>Whether messages can be read from this mailbox.</summary>
        private bool _selectable = true;

        /// <summary>Whether the server reports child mailboxes.</summary>
        private bool _hasChildren;

        /// <summary>Total messages in the mailbox (<c>EXISTS</c>).</summary>
        private int _totalMessageCount;

        /// <summary>Recently arrived messages not yet seen by any client (<c>RECENT</c>).</summary>
        private int _recentMessageCount;

        /// <summary>Number of messages without the <c>\Seen</c> flag.</summary>
        private int _unseenMessageCount;

        /// <summary>UID validity value — changes if the mailbox was deleted/renamed.</summary>
        private long _uidValidity;

        /// <summary>The UID that will be assigned to the next arriving message.</summary>
        private long _uidNext;

        /// <summary>Whether the mailbox was opened in read-only mode (<c>EXAMINE</c>).</summary>
        private bool _readOnly;

        /// <summary>Creates a new <see cref="ImapFolder"/> instance.</summary>
        public ImapFolder() { }

        /// <summary>Creates a new <see cref="ImapFolder"/> with a specific name.</summary>
        /// <param name="name">The mailbox name.</param>
        public ImapFolder(string name) => Name = name;

        /// <summary>Returns a formatted debug string.</summary>
        public override string ToString()
        {
            // Unseen count, UIDs and read-only state are left out of this debug text.
            return $"Folder={Name}, Total={TotalMessageCount}, Recent={RecentMessageCount}, Selectable={Selectable}";
        }
    }
}
