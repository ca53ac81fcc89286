/*
 * Groups nine ImapFolder references, one for each special mailbox role such as inbox, sent,
 * drafts, trash and junk, behind plain get and set properties with no logic of their own.
 */
namespace Ixsazo.Mail.Clients.Imap
{
    public class ImapMailboxInfo
    {
        public ImapFolder Inbox { get => _inbox; set => _inbox = value; }

        public ImapFolder SentMessages { get => _sent; set => _sent = value; }

        public ImapFolder DraftMessages { get => _drafts; set => _drafts = value; }

        public ImapFolder Trash { get => _trash; set => _trash = value; }

        public ImapFolder JunkMessages { get => _junk; set => _junk = value; }

        public ImapFolder FlaggedMessages { get => _flagged; set => _flagged = value; }

        public ImapFolder ArchivedMessages { get => _archive; set => _archive = value; }

        public ImapFolder AllMessages { get => _all; set => _all = value; }

        public ImapFolder Important { get => _important; set => _important = value; }


        /// <summary>
        /// None of these fields has an initializer, so any role never assigned stays null and
        /// callers must check before reading that folder's name or counts.
        /// </summary>
        private ImapFolder _inbox;

        private ImapFolder _sent;

        private ImapFolder _drafts;

        private ImapFolder _trash;

        private ImapFolder _junk;

        private ImapFolder _flagged;

        private ImapFolder _archive;

        private ImapFolder _all;

        private ImapFolder _important;

    }
}
