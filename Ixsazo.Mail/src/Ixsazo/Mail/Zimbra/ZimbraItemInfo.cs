using System;
using System.Security.Cryptography;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace Ixsazo.Mail.Zimbra
{
    /// <summary>
    ///     Represents information about a Zimbra item.
    ///     Contains metadata about the item including its path, size, content, and attachment information.
    /// </summary>
    public class ZimbraItemInfo
    {
        /// <summary>
        ///     Gets or sets the full path of the entry within the Zimbra folder structure.
        ///     Represents the complete path including the filename.
        /// </summary>
        /// <value> The complete path of the item in the format "Folder/Subfolder/Filename". </value>
        public string EntryPath { get; set; } = string.Empty;

        /// <summary>
        ///     Gets or sets the folder path containing this item.
        ///     Represents the hierarchical folder structure where the item is stored.
        /// </summary>
        /// <value> The folder path in the format "Folder/Subfolder". </value>
        public string FolderPath { get; set; } = string.Empty;

        /// <summary>
        ///     Gets or sets the file name of the item without path information.
        ///     Contains only the name portion of the file.
        /// </summary>
        /// <value> The file name derived from the email subject or generated identifier. </value>
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        ///     Gets or sets the size of the item content in bytes.
        ///     Represents the uncompressed size of the email content.
        /// </summary>
        /// <value> The size of the item in bytes. </value>
        public long Size { get; set; } = 0;

        /// <summary>
        ///     Gets or sets the subject/title of the item.
        ///     Contains the email subject or item title.
        /// </summary>
        /// <value> The subject text of the item. </value>
        public string Subject { get; set; } = string.Empty;

        /// <summary>
        ///     Gets or sets the sender information of the item.
        ///     Contains the sender's name and email address in the format "Name <email@domain.com>".
        /// </summary>
        /// <value> The sender information for the item. </value>
        public string Sender { get; set; } = string.Empty;

        /// <summary>
        ///     Gets or sets the sender's email address extracted from the sender information.
        ///     Contains only the email address portion without the display name.
        /// </summary>
        /// <value> The sender's email address (e.g., "user@domain.com"). </value>
        public string SenderAddress { get; set; } = string.Empty;

        /// <summary>
        ///     Gets or sets the date when the item was created or received.
        ///     Represents the date and time information associated with the item.
        /// </summary>
        /// <value> The date associated with the item, or <see langword="null"/> if no date is available. </value>
        public DateTime? Date { get; set; } = null;

        /// <summary>
        ///     Gets or sets a value indicating whether the item has file attachments.
        ///     Indicates if the email contains any attached files.
        /// </summary>
        /// <value> <see langword="true"/> if the item has attachments; otherwise, <see langword="false"/>. </value>
        public bool HasAttachments { get; set; } = false;

        /// <summary>
        ///     Gets or sets the number of file attachments in the item.
        ///     Represents the total count of files attached to the email.
        /// </summary>
        /// <value> The number of attachments, or 0 if there are no attachments. </value>
        public int AttachmentCount { get; set; } = 0;

        /// <summary>
        ///     Gets or sets the message identifier for the item.
        ///     Contains the Message-ID header value or generated unique identifier.
        /// </summary>
        /// <value> The unique message identifier for the item. </value>
        public string MessageId { get; set; } = string.Empty;

        /// <summary>
        ///     Gets or sets a value indicating whether this item represents a contact.
        /// </summary>
        /// <value> <see langword="true"/> if the item is a contact; otherwise, <see langword="false"/>. </value>
        public bool IsContact { get; set; } = false;

        /// <summary>
        ///     Gets or sets a value indicating whether this item represents a calendar event.
        /// </summary>
        /// <value> <see langword="true"/> if the item is a calendar event; otherwise, <see langword="false"/>. </value>
        public bool IsCalendar { get; set; } = false;

        /// <summary>
        ///     Gets or sets a value indicating whether this item represents a task.
        /// </summary>
        /// <value> <see langword="true"/> if the item is a task; otherwise, <see langword="false"/>. </value>
        public bool IsTask { get; set; } = false;


        /// <summary>
        ///     Returns a string representation of the Zimbra item information.
        /// </summary>
        /// <returns> A formatted string containing the folder path, subject, sender, and date. </returns>
        public override string ToString()
            => $"{FolderPath}: {Subject} from {Sender} on {Date:yyyy-MM-dd}";
    }
}
