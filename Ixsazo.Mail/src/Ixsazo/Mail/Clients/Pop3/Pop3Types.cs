using System;
using System.Collections.Generic;

namespace Ixsazo.Mail.Clients.Pop3
{
    /// <summary>
    /// Represents information about a message in a POP3 mailbox.
    /// </summary>
    public class Pop3MessageInfo
    {
        /// <summary>
        /// Gets or sets the sequence number of the message.
        /// </summary>
        public int SequenceNumber { get; set; }

        /// <summary>
        /// Gets or sets the size of the message in bytes.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the message.
        /// </summary>
        public string UniqueId { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the subject of the message, if received.
        /// </summary>
        public string Subject { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the sender of the message, if received.
        /// </summary>
        public string From { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the date the message was received, if specified.
        /// </summary>
        public DateTime? Date { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Pop3MessageInfo" /> class.
        /// </summary>
        public Pop3MessageInfo()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Pop3MessageInfo" /> class.
        /// </summary>
        /// <param name="sequenceNumber">The sequence number of the message.</param>
        /// <param name="size">The size of the message in bytes.</param>
        /// <param name="uniqueId">The unique identifier of the message.</param>
        public Pop3MessageInfo(int sequenceNumber, long size, string uniqueId = "")
        {
            // No range check is done: a zero or negative sequence number or size is kept
            // unchanged.
            SequenceNumber = sequenceNumber;
            Size = size;
            // The default "" matches the property initializer, so a message made without a unique
            // id looks the same as one from the parameterless constructor. An explicit null passed
            // here is stored as is, though.
            UniqueId = uniqueId;
        }

        /// <summary>
        /// Returns a string representation of the message information.
        /// </summary>
        /// <returns>A string representation of the message.</returns>
        public override string ToString()
        {
            // From and Date are left out of this text, so two messages differing only in those
            // show the same string.
            return $"[Msg: #{SequenceNumber}, Size: {Size}, UID: {UniqueId}, Subject: {Subject}]";
        }
    }

    /// <summary>
    /// Represents a collection of POP3 message information.
    /// </summary>
    public class Pop3MessageInfoCollection : List<Pop3MessageInfo>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Pop3MessageInfoCollection"/> class.
        /// </summary>
        public Pop3MessageInfoCollection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Pop3MessageInfoCollection"/> class.
        /// </summary>
        /// <param name="collection">The collection to initialize from.</param>
        public Pop3MessageInfoCollection(IEnumerable<Pop3MessageInfo> collection)
            : base(collection)
        {
        }
    }

    /// <summary>
    /// Represents information about a POP3 mailbox.
    /// </summary>
    public class Pop3MailboxInfo
    {
        /// <summary>
        /// Gets or sets the number of messages in the mailbox.
        /// </summary>
        public int MessageCount { get; set; }

        /// <summary>
        /// Gets or sets the total occupied size of the mailbox in bytes.
        /// </summary>
        public long OccupiedSize { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Pop3MailboxInfo" /> class.
        /// </summary>
        /// <param name="messageCount">The number of messages in the mailbox.</param>
        /// <param name="occupiedSize">The total occupied size of the mailbox in bytes.</param>
        public Pop3MailboxInfo(int messageCount, long occupiedSize)
        {
            // Both totals are stored as given and never compared with any message list, so they
            // can disagree with a Pop3MessageInfoCollection built separately.
            MessageCount = messageCount;
            OccupiedSize = occupiedSize;
        }

        /// <summary>
        /// Returns a string representation of the mailbox information.
        /// </summary>
        /// <returns>A string representation of the mailbox statistics.</returns>
        public override string ToString()
        {
            // The size is printed as a raw byte count with no unit or formatting, e.g. 1048576
            // rather than 1 MB.
            return $"[Total Messages: {MessageCount}, Occupied Size: {OccupiedSize}]";
        }
    }

    /// <summary>
    /// Represents a collection of headers with case-insensitive keys.
    /// </summary>
    public class HeaderCollection : Dictionary<string, string>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HeaderCollection"/> class.
        /// </summary>
        public HeaderCollection()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HeaderCollection"/> class.
        /// </summary>
        /// <param name="dictionary">The dictionary to initialize from.</param>
        public HeaderCollection(IDictionary<string, string> dictionary)
            : base(dictionary, StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Gets or sets a value for the specified header key.
        /// </summary>
        /// <param name="key">The header key.</param>
        /// <returns>The header value, or null if not found.</returns>
        public new string this[string key]
        {
            // This hides the base indexer, which would throw KeyNotFoundException; here a missing
            // header reads as null. The hiding only applies through a HeaderCollection reference:
            // code holding it as a Dictionary or IDictionary still gets the throwing base indexer.
            get => TryGetValue(key, out var value) ? value : null;
            set
            {
                // Assigning null removes the key instead of storing it, so the collection never
                // holds a null value and the getter's null always means "absent".
                if (value != null)
                    base[key] = value;
                else
                    Remove(key);
            }
        }
    }

    /// <summary>
    /// Represents an exception that occurred during POP3 operations.
    /// </summary>
    public class Pop3Exception : Exception
    {
        /// <summary>
        /// Kept separate from Message so callers can inspect the failed command and the raw reply
        /// without parsing the formatted text built in the base call.
        /// </summary>
        private readonly string _command;

        private readonly string _serverResponse;

        /// <summary>
        /// Gets the command that caused the exception, if applicable.
        /// </summary>
        public string Command => _command;

        /// <summary>
        /// Gets the server response associated with the exception, if any.
        /// </summary>
        public string ServerResponse => _serverResponse;

        /// <summary>
        /// Initializes a new instance of the <see cref="Pop3Exception" /> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        public Pop3Exception(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Pop3Exception" /> class.
        /// </summary>
        /// <param name="command">The command that caused the exception.</param>
        /// <param name="serverResponse">The server's error response.</param>
        public Pop3Exception(string command, string serverResponse)
            : base($"POP3 command '{command}' failed: {serverResponse}")
        {
            // Only this constructor sets the command and reply; after the other two, Command and
            // ServerResponse stay null, so callers must check for null before using them.
            _command = command;
            _serverResponse = serverResponse;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Pop3Exception" /> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public Pop3Exception(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
