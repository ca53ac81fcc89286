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
    /// Represents a free/busy query
    /// </summary>
    public class FreebusyQuery
    {
        /// <summary>
        /// Defaults cover a seven-day window starting when the object is created, both in UTC.
        /// </summary>
        private DateTime timeMin = DateTime.UtcNow;
        /// <summary>
        /// Computed from a separate UtcNow call, so the window can be a few ticks longer than
        /// exactly seven days.
        /// </summary>
        private DateTime timeMax = DateTime.UtcNow.AddDays(7);
        /// <summary>
        /// An empty list queries no calendars; ids are added in place.
        /// </summary>
        private readonly List<string> calendarIds = [];

        /// <summary>
        /// Gets or sets the minimum time
        /// </summary>
        public DateTime TimeMin
        {
            get => timeMin;
            set => timeMin = value;
        }

        /// <summary>
        /// Gets or sets the maximum time
        /// </summary>
        public DateTime TimeMax
        {
            get => timeMax;
            set => timeMax = value;
        }

        /// <summary>
        /// Gets the list of calendar identifiers
        /// </summary>
        public List<string> CalendarIds => calendarIds;
    }
}
