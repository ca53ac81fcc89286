using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Google
{
    /// <summary>
    /// Represents Gmail message information
    /// </summary>
    public class GmailMessageInfo
    {
        private string id = string.Empty;
        private string threadId = string.Empty;
        private string snippet = string.Empty;
        /// <summary>
        /// The list is created once and exposed without a setter; callers add to it in place and
        /// cannot replace it.
        /// </summary>
        private readonly List<string> labelIds = [];
        private long sizeEstimate = 0;
        /// <summary>
        /// Defaults to the moment this object was created, in UTC, so an unset value looks like a
        /// real recent date.
        /// </summary>
        private DateTime internalDate = DateTime.UtcNow;
        /// <summary>
        /// Null until a full message has been loaded; a summary alone leaves it unset.
        /// </summary>
        private MailMessage? message;

        /// <summary>
        /// Gets or sets the message identifier
        /// </summary>
        public string Id
        {
            get => id;
            set => id = value;
        }

        /// <summary>
        /// Gets or sets the thread identifier
        /// </summary>
        public string ThreadId
        {
            get => threadId;
            set => threadId = value;
        }

        /// <summary>
        /// Gets or sets the message snippet
        /// </summary>
        public string Snippet
        {
            get => snippet;
            set => snippet = value;
        }

        /// <summary>
        /// Gets the list of label identifiers
        /// </summary>
        public List<string> LabelIds => labelIds;

        /// <summary>
        /// Gets or sets the size estimate in bytes
        /// </summary>
        public long SizeEstimate
        {
            get => sizeEstimate;
            set => sizeEstimate = value;
        }

        /// <summary>
        /// Gets or sets the internal date
        /// </summary>
        public DateTime InternalDate
        {
            get => internalDate;
            set => internalDate = value;
        }

        /// <summary>
        /// Gets or sets the MailMessage object if available
        /// </summary>
        public MailMessage? Message
        {
            get => message;
            set => message = value;
        }

        /// <summary>
        /// Returns a string representation of the message info
        /// </summary>
        /// <returns>String representation of the message info</returns>
        public override string ToString() => $"Message[{Id}]: {Snippet}";
    }
}
