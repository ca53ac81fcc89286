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
    /// Represents Google Calendar color information
    /// </summary>
    public class ColorsInfo
    {
        /// <summary>
        /// Both maps start empty and have no setter, so deserialising or filling code must add
        /// entries in place.
        /// </summary>
        private readonly Dictionary<string, string> calendarColors = [];
        private readonly Dictionary<string, string> eventColors = [];

        /// <summary>
        /// Gets the dictionary of calendar colors
        /// </summary>
        public Dictionary<string, string> CalendarColors => calendarColors;

        /// <summary>
        /// Gets the dictionary of event colors
        /// </summary>
        public Dictionary<string, string> EventColors => eventColors;
    }
}
