using System;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Graph
{
    /// <summary>
    /// Metadata for a single mail message.
    /// </summary>
    public class GraphMessageInfo
    {
        /// <summary>Gets or sets the unique identifier (opaque, case-sensitive).</summary>
        public string Id { get => _id; set => _id = value; }

        /// <summary>Gets or sets the message subject.</summary>
        public string Subject { get => _subject; set => _subject = value; }

        /// <summary>Gets or sets a preview of the message body (plain text, approximately 255 characters).</summary>
        public string BodyPreview { get => _bodyPreview; set => _bodyPreview = value; }

        /// <summary>Gets or sets the timestamp when Exchange received this message.</summary>
        public DateTimeOffset? ReceivedDateTime { get => _receivedDateTime; set => _receivedDateTime = value; }

        /// <summary>Gets or sets the timestamp when the sender sent this message.</summary>
        public DateTimeOffset? SentDateTime { get => _sentDateTime; set => _sentDateTime = value; }

        /// <summary>Gets or sets a value indicating whether the message has file attachments.</summary>
        public bool HasAttachments { get => _hasAttachments; set => _hasAttachments = value; }

        /// <summary>Gets or sets a value indicating whether the message is marked as read.</summary>
        public bool IsRead { get => _isRead; set => _isRead = value; }

        /// <summary>Gets or sets a value indicating whether this is a draft.</summary>
        public bool IsDraft { get => _isDraft; set => _isDraft = value; }

        /// <summary>Gets or sets the sender/from address.</summary>
        public MailAddress From { get => _from; set => _from = value; }

        /// <summary>Gets the list of To recipients.</summary>
        public MailAddressCollection ToRecipients => _toRecipients;

        /// <summary>Gets the list of CC recipients.</summary>
        public MailAddressCollection CcRecipients => _ccRecipients;

        /// <summary>Gets the list of BCC recipients.</summary>
        public MailAddressCollection BccRecipients => _bccRecipients;

        /// <summary>Gets or sets the URL to view this message in OWA (Outlook on the Web).</summary>
        public string WebLink { get => _webLink; set => _webLink = value; }


        /// <summary>
        /// A null sender prints "unknown"; a null ReceivedDateTime adds nothing; the output always
        /// ends with a newline.
        /// </summary>
        public override string ToString() => $"Subject: {Subject} from {From?.Address ?? "unknown"} {ReceivedDateTime:yyyy-MM-dd HH:mm}\n";


        /// <summary>Storage to the id for this message.</summary>
        private string _id = string.Empty;

        /// <summary>Storage to the message subject.</summary>
        private string _subject = string.Empty;

        /// <summary>Storage to the preview for the message body.</summary>
        private string _bodyPreview = string.Empty;

        /// <summary>Storage to when Exchange received this message.</summary>
        private DateTimeOffset? _receivedDateTime;

        /// <summary>Storage to when the sender sent this message.</summary>
        private DateTimeOffset? _sentDateTime;

        /// <summary>Storage to whether the message has file attachments.</summary>
        private bool _hasAttachments;

        /// <summary>Storage to whether the message is marked as read.</summary>
        private bool _isRead;

        /// <summary>Storage to whether this is a draft.</summary>
        private bool _isDraft;

        /// <summary>Storage to the sender/from address.</summary>
        private MailAddress _from;

        /// <summary>Storage to the list of To recipients.</summary>
        private readonly MailAddressCollection _toRecipients = new();

        /// <summary>Storage to the list of CC recipients.</summary>
        private readonly MailAddressCollection _ccRecipients = new();

        /// <summary>Storage to the list of BCC recipients.</summary>
        private readonly MailAddressCollection _bccRecipients = new();

        /// <summary>Storage to the URL to view this message in OWA (Outlook on the Web).</summary>
        private string _webLink;
    }
}
