using System;
using System.Collections.Generic;

namespace Ixsazo.Mail.Emlx
{
    /// <summary>
    /// Represents EMLX property list metadata containing message flags and other properties.
    /// EMLX files contain a .plist footer with metadata like read status, flags, dates, etc.
    /// </summary>
    public class EmlxMetadata
    {
        // Flag bits from the .plist
        private long flags = 0x200000000; // Default flags value

        /// <summary>
        /// Gets or sets the message flags. Contains bitmask values for various message properties.
        /// </summary>
        public long Flags
        {
            get => flags;
            set => flags = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the message is read.
        /// </summary>
        public bool IsRead
        {
            // Bit 0 of Flags holds the read state; the other bits are left as they are.
            get => (Flags & 1) != 0;
            set
            {
                // The ~1 mask is widened to a long with every high bit set, so clearing the read
                // bit keeps bits above 31, including those of the default value.
                if (value)
                    Flags |= 1;
                else
                    Flags &= ~1;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the message has been answered.
        /// </summary>
        public bool IsAnswered => (Flags & 4) != 0;

        /// <summary>
        /// Gets a value indicating whether the message has been forwarded.
        /// </summary>
        public bool IsForwarded => (Flags & 32) != 0;

        /// <summary>
        /// Gets a value indicating whether the message is flagged.
        /// </summary>
        public bool IsFlagged => ((Flags >> 7) & 0x7) != 0;

        /// <summary>
        /// Gets or sets the conversation ID for threaded messages.
        /// </summary>
        public long? ConversationId { get; set; }

        /// <summary>
        /// Gets or sets the date the message was received.
        /// </summary>
        public DateTime? DateReceived { get; set; }

        /// <summary>
        /// Gets or sets the date the message was last viewed.
        /// </summary>
        public DateTime? DateLastViewed { get; set; }

        /// <summary>
        /// Gets or sets the remote message ID from the mail server.
        /// </summary>
        public string? RemoteId { get; set; }

        /// <summary>
        /// Gets or sets the message subject as stored in metadata.
        /// </summary>
        public string? Subject { get; set; }

        /// <summary>
        /// Gets a dictionary of custom properties from the plist.
        /// </summary>
        public Dictionary<string, string> CustomProperties { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
