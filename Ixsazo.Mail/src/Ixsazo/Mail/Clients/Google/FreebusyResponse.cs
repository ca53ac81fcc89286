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
    /// Represents a free/busy response
    /// </summary>
    public class FreebusyResponse
    {
        /// <summary>
        /// Maps a calendar id to its busy ranges; a calendar with no busy time may map to an empty
        /// list or be absent.
        /// </summary>
        private readonly Dictionary<string, List<Range>> calendars = [];

        /// <summary>
        /// Gets the dictionary of calendar identifiers to busy ranges
        /// </summary>
        public Dictionary<string, List<Range>> Calendars => calendars;
    }

    /// <summary>
    /// Represents a time range
    /// </summary>
    public class Range
    {
        /// <summary>
        /// Start and End are not ordered or checked; a range with End before Start is accepted.
        /// </summary>
        private DateTime start;
        private DateTime end;

        /// <summary>
        /// Initializes a new instance of the Range class
        /// </summary>
        public Range()
        {
        }

        /// <summary>
        /// Initializes a new instance of the Range class
        /// </summary>
        /// <param name="start">The start time</param>
        /// <param name="end">The end time</param>
        public Range(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Gets or sets the start time
        /// </summary>
        public DateTime Start
        {
            get => start;
            set => start = value;
        }

        /// <summary>
        /// Gets or sets the end time
        /// </summary>
        public DateTime End
        {
            get => end;
            set => end = value;
        }

        /// <summary>
        /// Returns a string representation of the range
        /// </summary>
        /// <returns>String representation of the range</returns>
        public override string ToString() => $"{Start:yyyy-MM-ddTHH:mm:ssZ} to {End:yyyy-MM-ddTHH:mm:ssZ}";
    }
}
