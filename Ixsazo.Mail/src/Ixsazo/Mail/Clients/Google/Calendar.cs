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
    /// Represents a Google Calendar
    /// </summary>
    public class Calendar
    {
        private string id = string.Empty;
        private string summary = string.Empty;
        private string description = string.Empty;
        private string location = string.Empty;
        /// <summary>
        /// Time zone defaults to the text "UTC" and is not validated here.
        /// </summary>
        private string timeZone = "UTC";
        /// <summary>
        /// A new calendar assumes the current user owns it until a role is set.
        /// </summary>
        private AccessRole accessRole = AccessRole.Owner;
        /// <summary>
        /// False by default; only a calendar marked primary by its source should set this.
        /// </summary>
        private bool primary = false;

        /// <summary>
        /// Gets or sets the identifier
        /// </summary>
        public string Id
        {
            get => id;
            set => id = value;
        }

        /// <summary>
        /// Gets or sets the summary
        /// </summary>
        public string Summary
        {
            get => summary;
            set => summary = value;
        }

        /// <summary>
        /// Gets or sets the description
        /// </summary>
        public string Description
        {
            get => description;
            set => description = value;
        }

        /// <summary>
        /// Gets or sets the location
        /// </summary>
        public string Location
        {
            get => location;
            set => location = value;
        }

        /// <summary>
        /// Gets or sets the time zone
        /// </summary>
        public string TimeZone
        {
            get => timeZone;
            set => timeZone = value;
        }

        /// <summary>
        /// Gets or sets the access role for the current user
        /// </summary>
        public AccessRole AccessRole
        {
            get => accessRole;
            set => accessRole = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this is the primary calendar
        /// </summary>
        public bool Primary
        {
            get => primary;
            set => primary = value;
        }

        /// <summary>
        /// Returns a string representation of the calendar
        /// </summary>
        /// <returns>String representation of the calendar</returns>
        public override string ToString() => $"{Summary} ({Id}) - {TimeZone}";
    }
}
