using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Google
{
    /// <summary>
    /// Represents a Gmail filter
    /// </summary>
    public class Filter
    {
        /// <summary>
        /// Criteria and Action are created with the filter, so a new filter never holds null parts.
        /// </summary>
        private string id = string.Empty;
        private Criteria criteria = new();
        /// <summary>
        /// This Action is the filter action class below, not System.Action; the name hides the
        /// delegate type inside this namespace.
        /// </summary>
        private Action action = new();

        /// <summary>
        /// Gets or sets the filter identifier
        /// </summary>
        public string Id
        {
            get => id;
            set => id = value;
        }

        /// <summary>
        /// Gets or sets the criteria
        /// </summary>
        public Criteria Criteria
        {
            get => criteria;
            set => criteria = value;
        }

        /// <summary>
        /// Gets or sets the action
        /// </summary>
        public Action Action
        {
            get => action;
            set => action = value;
        }
    }

    /// <summary>
    /// Represents filter criteria
    /// </summary>
    public class Criteria
    {
        /// <summary>
        /// Empty strings mean "no condition" on that field only by convention; nothing here
        /// enforces it.
        /// </summary>
        private string from = string.Empty;
        private string to = string.Empty;
        private string subject = string.Empty;
        private string query = string.Empty;
        private bool hasAttachment = false;
        /// <summary>
        /// Size is in the unit the consumer expects and only matters together with SizeComparison;
        /// zero is the default.
        /// </summary>
        private long size = 0;
        /// <summary>
        /// Left at the enum's default value, which is whichever member equals zero.
        /// </summary>
        private SizeComparison sizeComparison;

        /// <summary>
        /// Gets or sets the from email address or pattern
        /// </summary>
        public string From
        {
            get => from;
            set => from = value;
        }

        /// <summary>
        /// Gets or sets the to email address or pattern
        /// </summary>
        public string To
        {
            get => to;
            set => to = value;
        }

        /// <summary>
        /// Gets or sets the subject or pattern
        /// </summary>
        public string Subject
        {
            get => subject;
            set => subject = value;
        }

        /// <summary>
        /// Gets or sets the Gmail search query
        /// </summary>
        public string Query
        {
            get => query;
            set => query = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the message has an attachment
        /// </summary>
        public bool HasAttachment
        {
            get => hasAttachment;
            set => hasAttachment = value;
        }

        /// <summary>
        /// Gets or sets the message size
        /// </summary>
        public long Size
        {
            get => size;
            set => size = value;
        }

        /// <summary>
        /// Gets or sets the size comparison type
        /// </summary>
        public SizeComparison SizeComparison
        {
            get => sizeComparison;
            set => sizeComparison = value;
        }
    }

    /// <summary>
    /// Represents filter action
    /// </summary>
    public class Action
    {
        /// <summary>
        /// Add and remove lists are separate and fixed; the same label may appear in both, as
        /// nothing here prevents it.
        /// </summary>
        private readonly List<string> addLabelIds = [];
        private readonly List<string> removeLabelIds = [];
        /// <summary>
        /// Empty means no forwarding; the address is not validated.
        /// </summary>
        private string forward = string.Empty;

        /// <summary>
        /// Gets the list of label identifiers to add
        /// </summary>
        public List<string> AddLabelIds => addLabelIds;

        /// <summary>
        /// Gets the list of label identifiers to remove
        /// </summary>
        public List<string> RemoveLabelIds => removeLabelIds;

        /// <summary>
        /// Gets or sets the email address to forward to
        /// </summary>
        public string Forward
        {
            get => forward;
            set => forward = value;
        }
    }
}
