using System;
using System.Linq;

namespace Ixsazo.Mail.Clients.Imap
{
    /// <summary>
    /// Represents a single message from the mailbox.
    /// </summary>
    public class ImapMessageInfo
    {
        /// <summary>Gets or sets the sequence number (relative position in this mailbox). Can change as messages are deleted.</summary>
        public int SequenceNumber { get => _sequenceNumber; set => _sequenceNumber = value; }

        /// <summary>Gets or sets the unique identifier (UID) of the message within its mailbox.</summary>
        public string UniqueId { get => _uniqueId; set => _uniqueId = value; }

        /// <summary>Gets or sets the message size in bytes.</summary>
        public long Size { get => _size; set => _size = value; }

        /// <summary>Gets or sets the raw flags string (e.g. <c>\Seen \Flagged</c>).</summary>
        public string Flags { get => _flags; set => _flags = value; }

        /// <summary>Gets or sets the subject of the message.</summary>
        public string Subject { get => _subject; set => _subject = value; }

        /// <summary>Gets or sets the sender of the message.</summary>
        public string From { get => _from; set => _from = value; }

        /// <summary>Gets or sets the date of the message.</summary>
        public DateTime? Date { get => _date; set => _date = value; }

        /// <summary>Gets the parsed flags as an <see cref="ImapMessageFlags"/> instance.</summary>
        public ImapMessageFlags MessageFlags => new(Flags);

        /// <summary>Sequence number of the message within the mailbox.</summary>
        private int _sequenceNumber;

        /// <summary>UID of the message within the mailbox. May be empty if the server does not support UID-based access.</summary>
        private string _uniqueId = string.Empty;

        /// <summary>Size of the message in bytes.</summary>
        private long _size;

        /// <summary>The raw flags string (e.g. <c>\Seen \Flagged</c>).</summary>
        private string _flags = string.Empty;

        /// <summary>The message subject line.</summary>
        private string _subject = string.Empty;

        /// <summary>The unquoted display name or address of the sender.</summary>
        private string _from = string.Empty;

        /// <summary>Date of the message.</summary>
        private DateTime? _date;

        /// <summary>Creates a new <see cref="ImapMessageInfo"/> instance.</summary>
        public ImapMessageInfo() { }

        /// <summary>Creates a new <see cref="ImapMessageInfo"/> instance.</summary>
        /// <param name="sequenceNumber">Position of the message in the mailbox.</param>
        /// <param name="uniqueId">Unique id of the message. Can be <see cref="String.Empty"/></param>
        /// <param name="size">Size of the message in bytes. Can be <c>0</c>.</param>
        /// <param name="flags">Raw flags of the message. Can be <see cref="String.Empty"/>.</param>
        public ImapMessageInfo(int sequenceNumber, string uniqueId = "", long size = 0, string flags = "")
        {
            // Arguments are stored without checks, so a null uniqueId or flags replaces the
            // empty-string field defaults.
            SequenceNumber = sequenceNumber;
            UniqueId = uniqueId;
            Size = size;
            Flags = flags;
        }

        /// <summary>
        /// Returns the <c>SequenceNumber</c>, <c>UniqueId</c>, <c>Size</c>, <c>Flags</c> and <c>Subject</c> values.
        /// </summary>
        public override string ToString()
        {
            // Subject is always empty here unless set later, since no constructor assigns it.
            return $"Sequence number: {SequenceNumber}, UID: {UniqueId}, Size (bytes): {Size}, Flags: {Flags}, Subject: {Subject}";
        }
    }
}
