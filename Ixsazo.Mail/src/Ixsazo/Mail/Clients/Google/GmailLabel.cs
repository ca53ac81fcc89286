using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Google
{
    /// <summary>
    /// Represents a Gmail label
    /// </summary>
    public class GmailLabel
    {
        /// <summary>
        /// Every string field starts empty rather than null, so ToString and callers never see a
        /// null name or id.
        /// </summary>
        private string id = string.Empty;
        private string name = string.Empty;
        /// <summary>
        /// A new label defaults to a user label; set Type explicitly when mapping a system label.
        /// </summary>
        private string type = "user";
        /// <summary>
        /// Counts start at zero and are not checked, so nothing here keeps MessagesUnread at or
        /// below MessagesTotal.
        /// </summary>
        private int messagesTotal = 0;
        private int messagesUnread = 0;

        /// <summary>
        /// Gets or sets the label identifier
        /// </summary>
        public string Id
        {
            get => id;
            set => id = value;
        }

        /// <summary>
        /// Gets or sets the label name
        /// </summary>
        public string Name
        {
            get => name;
            set => name = value;
        }

        /// <summary>
        /// Gets or sets the label type
        /// </summary>
        public string Type
        {
            get => type;
            set => type = value;
        }

        /// <summary>
        /// Gets or sets the total number of messages with this label
        /// </summary>
        public int MessagesTotal
        {
            get => messagesTotal;
            set => messagesTotal = value;
        }

        /// <summary>
        /// Gets or sets the number of unread messages with this label
        /// </summary>
        public int MessagesUnread
        {
            get => messagesUnread;
            set => messagesUnread = value;
        }

        /// <summary>
        /// Returns a string representation of the label
        /// </summary>
        /// <returns>String representation of the label</returns>
        public override string ToString() => $"{Name} ({Id}) - {MessagesTotal} total, {MessagesUnread} unread";
    }
}
