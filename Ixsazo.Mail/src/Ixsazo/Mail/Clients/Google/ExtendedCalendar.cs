using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Clients.Google
{
    /// <summary>
    /// Represents an extended Google Calendar with additional properties
    /// </summary>
    public class ExtendedCalendar : Calendar
    {
        /// <summary>
        /// Initializes a new instance of the ExtendedCalendar class
        /// </summary>
        public ExtendedCalendar()
        {
        }

        /// <summary>
        /// Gets or sets the background color
        /// </summary>
        public string BackgroundColor { get; set; } = "#D9E3F0";

        /// <summary>
        /// Gets or sets the foreground color
        /// </summary>
        public string ForegroundColor { get; set; } = "#000000";

        /// <summary>
        /// Gets or sets a value indicating whether the calendar is hidden
        /// </summary>
        public bool Hidden { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether the calendar is selected
        /// </summary>
        public bool Selected { get; set; }
    }
}
