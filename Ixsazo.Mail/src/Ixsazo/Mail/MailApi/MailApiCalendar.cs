using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

using Ixsazo.Mail.Calendar;
using Ixsazo.Mail.Common;

namespace Ixsazo.Mail.MailApi
{
    /// <summary>
    /// Represents a Calendar item in Outlook.
    /// </summary>
    public class MailApiCalendar : MailApiMessageItemBase
    {
        /// <summary>
        /// Gets the supported Outlook item type. Always returns Calendar.
        /// </summary>
        public override MailApiItemType SupportedType => MailApiItemType.Calendar;


        /// <summary>
        /// Gets or sets the event location.
        /// </summary>
        public string Location
        {
            get => this.location;
            set => this.location = value;
        }
        private string location = string.Empty;

        /// <summary>
        /// Gets or sets the calendar summary or appointment summary.
        /// </summary>
        public string Summary
        {
            // Summary has no storage of its own and reads and writes Subject.
            get => this.Subject;
            set => this.Subject = value;
        }

        /// <summary>
        /// Gets or sets the calendar description (Body)
        /// </summary>
        public string Description
        { 
            // Description has no storage of its own and reads and writes Body.
            get => this.Body; 
            set => this. Body = value;
        }

        /// <summary>
        /// Gets or sets the start date and time of the appointment.
        /// </summary>
        public DateTime StartDate
        {
            get => this.startDate;
            set => this.startDate = value;
        }
        private DateTime startDate = DateTime.UtcNow;

        /// <summary>
        /// Gets or sets the end date and time of the appointment.
        /// </summary>
        public DateTime EndDate
        {
            get => this.endDate;
            set => this.endDate = value;
        }
        /// <summary>
        /// The two defaults are read from the clock separately, so the end is about one hour after
        /// the start.
        /// </summary>
        private DateTime endDate = DateTime.UtcNow.AddHours(1);

        /// <summary>
        /// Gets or sets a value indicating whether the appointment is an all-day event.
        /// </summary>
        public bool IsAllDay
        {
            get => this.isAllDay;
            set => this.isAllDay = value;
        }
        private bool isAllDay = false;

        /// <summary>
        /// Gets or sets the busy status of the appointment.
        /// </summary>
        public MailApiCalendarBusyStatus BusyStatus
        {
            get => this.busyStatus;
            set => this.busyStatus = value;
        }
        private MailApiCalendarBusyStatus busyStatus = MailApiCalendarBusyStatus.Busy;

        public MailApiCalendarClientIntent ClientIntent
        {
            get => this.clientIntent;
            set => this.clientIntent = value;
        }
        private MailApiCalendarClientIntent clientIntent = MailApiCalendarClientIntent.None;



        public MailApiElectronicAddress? Organizer
        {
            get => this.organizer;
            set => this.organizer = value;
        }
        private MailApiElectronicAddress? organizer = null;


        /// <summary>
        /// Gets or sets the list of attendees (Recipients) of the appointment.
        /// </summary>
        public MailApiCalendarAttendees Attendees
        {
            get => this.attendees;
            set => this.attendees = value;
        }
        private MailApiCalendarAttendees attendees = new MailApiCalendarAttendees();

        /// <summary>
        /// Gets or sets a value indicating whether a reminder is set for the appointment.
        /// </summary>
        public bool ReminderSet
        {
            get => this.reminderSet;
            set => this.reminderSet = value;
        }
        private bool reminderSet = true;

        /// <summary>
        /// Gets or sets the reminder delta in minutes before the appointment starts.
        /// </summary>
        public int ReminderDelta
        {
            get => this.reminderDelta;
            set => this.reminderDelta = value;
        }
        private int reminderDelta = 15;


        /// <summary>
        /// Gets or sets the sound file parameter for the reminder.
        /// </summary>
        public string ReminderFileParameter
        {
            get => this.reminderFileParameter;
            set => this.reminderFileParameter = value;
        }
        private string reminderFileParameter = string.Empty;


        public string Uid
        {
            get => this.uid;
            set => this.uid = value;
        }
        /// <summary>
        /// The default UID is a new GUID in uppercase text, so each new instance gets a different
        /// one.
        /// </summary>
        private string uid = Guid.NewGuid().ToString().ToUpperInvariant();

        public int Sequence
        {
            get => this.sequence;
            set => this.sequence = value;
        }
        private int sequence = 0;


        public MailApiCalendarEventRecurrence? Recurrence
        {
            get => this.recurrence;
            set => this.recurrence = value;
        }
        private MailApiCalendarEventRecurrence? recurrence = null;



        /// <summary>
        /// Initializes a new instance of the <see cref="MailApiCalendar"/> class.
        /// </summary>
        public MailApiCalendar()
        {
            this.MessageClass = Constants.IPM_APPOINTMENT;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="MailApiCalendar"/> class with parameters.
        /// </summary>
        /// <param name="location">The event location.</param>
        /// <param name="summary">The calendar summary or appointment summary.</param>
        /// <param name="description">The calendar description (Body).</param>
        /// <param name="startDate">The start date and time of the appointment.</param>
        /// <param name="endDate">The end date and time of the appointment.</param>
        public MailApiCalendar(string location, string summary, string description, DateTime startDate, DateTime endDate) : this()
        {
            this.Location = location;
            this.Subject = summary;
            this.Body = description;
            this.StartDate = startDate;
            this.EndDate = endDate;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="MailApiCalendar"/> class with parameters.
        /// </summary>
        /// <param name="location">The event location.</param>
        /// <param name="summary">The calendar summary or appointment summary.</param>
        /// <param name="description">The calendar description (Body).</param>
        /// <param name="startDate">The start date and time of the appointment.</param>
        /// <param name="endDate">The end date and time of the appointment.</param>
        public MailApiCalendar(string location, string summary, string description, DateTime startDate, DateTime endDate, string organizer, IEnumerable<MailApiRecipient> attendees) : this(location, summary, description, startDate, endDate)
        {
            // The organizer string is used as both the address and the display name.
            this.Organizer = new MailApiElectronicAddress(organizer, organizer, "SMTP");
            // A null attendee sequence adds no attendees. It does not throw.
            if (attendees != null)
            {
                foreach (var recipient in attendees)
                {
                    this.Attendees.Add(new MailApiCalendarAttendee(recipient.EmailAddress, recipient.DisplayName, recipient.RecipientType));
                }
            }
        }


        /// <summary>
        /// Builds the item from a stored message. Body fields and the class are copied first, then
        /// appointment values are read tag by tag.
        /// </summary>
        public MailApiCalendar(OutlookMessage message) : this()
        {
            if (message == null) throw new ArgumentNullException(nameof(message));

            // 1. Copy base message properties
            this.Subject = message.Subject;
            this.Body = message.Body;
            this.BodyHtml = message.BodyHtml;
            this.BodyRtf = message.BodyRtf;
            // A blank or whitespace message class falls back to the appointment class.
            this.MessageClass = string.IsNullOrWhiteSpace(message.MessageClass) ? Constants.IPM_APPOINTMENT : message.MessageClass;
            this.ItemId = message.EntryId;

            // 2. Map Appointment properties from raw props
            this.Location = message.GetStringProperty(0x8208001F) ?? message.GetStringProperty(0x3700001F) ?? string.Empty;
            
            // A missing start or end keeps the construction-time defaults, now and one hour later
            // in UTC.
            DateTime? start = message.GetDateTimeProperty(0x820D0040) ?? message.GetDateTimeProperty(0x00600040);
            if (start.HasValue) this.StartDate = start.Value;

            DateTime? end = message.GetDateTimeProperty(0x820E0040) ?? message.GetDateTimeProperty(0x00610040);
            if (end.HasValue) this.EndDate = end.Value;

            // Busy status 0x8205 (int)
            var busy = message.GetNullableInt32Property(0x82050003);
            // Each appointment value is overwritten only when the property is present. Otherwise
            // the defaults stay: Busy, not all-day, reminder on, 15 minutes.
            if (busy.HasValue)
            {
                // The cast does no range check, so a stored integer outside the named members is
                // kept as an unnamed enum value.
                this.BusyStatus = (MailApiCalendarBusyStatus)busy.Value;
            }

            var allDay = message.GetBooleanProperty(0x8215000B);
            if (allDay.HasValue)
            {
                this.IsAllDay = allDay.Value;
            }

            // Reminder set 0x8503 (bool), 0x8501 (int)
            var reminderFlag = message.GetBooleanProperty(0x8503000B);
            if (reminderFlag.HasValue)
            {
                this.ReminderSet = reminderFlag.Value;
            }

            var reminderMin = message.GetNullableInt32Property(0x85010003);
            if (reminderMin.HasValue)
            {
                this.ReminderDelta = reminderMin.Value;
            }

            // Organizer
            var org = message.SenderEmailAddress;
            // The organizer is set only when the sender has an address. Otherwise it stays null.
            if (!string.IsNullOrEmpty(org))
            {
                this.Organizer = new MailApiElectronicAddress(org, message.SenderName, "SMTP");
            }

            // The UID that GetUnderlyingMessage stores as UTF-8 bytes.
            var uidBytes = message.GetBinaryProperty(0x00030102);
            if (uidBytes != null && uidBytes.Length > 0) this.Uid = Encoding.UTF8.GetString(uidBytes);

            // Attendees (Recipients)
            foreach (var rec in message.Recipients)
            {
                // Recipients are appended in message order to the list created by the field
                // initializer.
                this.Attendees.Add(new MailApiCalendarAttendee(rec.EmailAddress, rec.DisplayName, rec.RecipientType));
            }

            // Attachments
            foreach (var att in message.Attachments)
            {
                this.Attachments.Add(att);
            }
        }

        public override OutlookMessage GetUnderlyingMessage()
        {
            // The NoReply address is used only when Organizer or its address is null. An empty
            // address is kept as it is.
            var sender = this.Organizer?.EmailAddress ?? EmailAddressValues.NoReply;
            // No recipient text is passed: the attendees become the recipients below.
            var msg = new OutlookMessage(sender, null, this.Subject, this.Body)
            {
                MessageClass = this.MessageClass,
                EntryId = this.ItemId,
                SenderName = this.Organizer?.DisplayName ?? sender
            };

            if (!string.IsNullOrEmpty(this.BodyHtml)) msg.BodyHtml = this.BodyHtml;
            if (!string.IsNullOrEmpty(this.BodyRtf)) msg.BodyRtf = this.BodyRtf;

            // Map appointment properties
            msg.SetProperty(new MailApiProperty(0x3700001F, this.Location));
            msg.SetProperty(new MailApiProperty(0x8208001F, this.Location));
            msg.SetProperty(new MailApiProperty(0x820D0040, this.StartDate));
            msg.SetProperty(new MailApiProperty(0x820E0040, this.EndDate));
            msg.SetProperty(new MailApiProperty(0x82050003, (int)this.BusyStatus));
            msg.SetProperty(new MailApiProperty(0x8215000B, this.IsAllDay));
            msg.SetProperty(new MailApiProperty(0x8503000B, this.ReminderSet));
            msg.SetProperty(new MailApiProperty(0x85010003, this.ReminderDelta));

            // The UID is stored as its UTF-8 bytes. The default 36-character uppercase GUID text
            // gives 36 bytes.
            if (!string.IsNullOrEmpty(this.Uid))
            {
                var uidBytes = System.Text.Encoding.UTF8.GetBytes(this.Uid);
                msg.SetProperty(new MailApiProperty(0x00030102, uidBytes));
            }

            // Add recipients
            foreach (var att in this.Attendees)
            {
                msg.Recipients.Add(new MailApiRecipient(att.EmailAddress, att.DisplayName, att.RecipientType));
            }

            // Add attachments
            foreach (var attach in this.Attachments)
            {
                msg.Attachments.Add(attach);
            }

            return msg;
        }

        /// <summary>
        /// Saves the calendar to a file in an explicit format.
        /// </summary>
        public void Save(string filePath, AppointmentSaveFormat saveFormat)
        {
            // A path ending in ".ics" in any case gets iCalendar text even when saveFormat names
            // another format. For example, "Meeting.ICS" is always written as iCalendar.
            if (saveFormat == AppointmentSaveFormat.Ics || filePath.EndsWith(".ics", StringComparison.OrdinalIgnoreCase))
            {
                // Encoding.UTF8 makes File.WriteAllText write a byte order mark before the text.
                File.WriteAllText(filePath, this.ToICalendar(), Encoding.UTF8);
            }
            else
            {
                // Save in the default format
                this.Save(filePath);
            }
        }

        /// <summary>
        /// Saves the calendar to a stream in an explicit format.
        /// </summary>
        public void Save(Stream stream, AppointmentSaveFormat saveFormat)
        {
            if (saveFormat == AppointmentSaveFormat.Ics)
            {
                // leaveOpen keeps the caller's stream open after the writer is disposed. The flush
                // pushes the text into the stream before that.
                using (var writer = new StreamWriter(stream, Encoding.UTF8, 1024, leaveOpen: true))
                {
                    writer.Write(this.ToICalendar());
                    writer.Flush();
                }
            }
            else
            {
                // Any format other than Ics goes to the base Save(Stream).
                this.Save(stream);
            }
        }


        /// <summary>
        /// Converts the calendar to an iCalendar VEVENT component.
        /// </summary>
        /// <returns>The VEVENT string.</returns>
        public string ToVEvent()
        {
            var sb = new StringBuilder();

            sb.AppendLine("BEGIN:VEVENT");

            sb.AppendLine($"UID:{this.Uid}");
            // DTSTAMP is taken at each call, so two calls on the same item produce different text.
            sb.AppendLine($"DTSTAMP:{DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture)}");

            string startStr;
            string endStr;

            if (!this.IsAllDay)
            {
                // Timed values are converted to UTC and end in Z. ToUniversalTime treats a
                // DateTime of Unspecified kind as local time. A UTC start at 09:30:00 renders its
                // time part as T093000Z.
                startStr = this.StartDate.ToUniversalTime().ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
                endStr = this.EndDate.ToUniversalTime().ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
            }
            else
            {
                // All-day values are formatted as dates without conversion, so the time of day and
                // the kind are dropped.
                startStr = this.StartDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                endStr = this.EndDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            }

            // VALUE=DATE appears only for all-day events, matching the date-only value written
            // above.
            sb.AppendLine($"DTSTART{(this.IsAllDay ? ";VALUE=DATE" : "")}:{startStr}");
            sb.AppendLine($"DTEND{(this.IsAllDay ? ";VALUE=DATE" : "")}:{endStr}");
            sb.AppendLine($"SUMMARY:{EscapeIcsText(this.Subject)}");

            if (!string.IsNullOrEmpty(this.Location))
            {
                sb.AppendLine($"LOCATION:{EscapeIcsText(this.Location)}");
            }

            if (!string.IsNullOrEmpty(this.Body))
            {
                sb.AppendLine($"DESCRIPTION:{EscapeIcsText(this.Body)}");
            }

            string busyStr;
            // Only Free and Tentative produce their own text. OutOfOffice and any unnamed value
            // are written the same way as Busy. TRANSP takes only OPAQUE or TRANSPARENT (free), so
            // the busy text goes to X-MICROSOFT-CDO-BUSYSTATUS.
            switch (this.BusyStatus)
            {
                case MailApiCalendarBusyStatus.Free: busyStr = "FREE"; break;
                case MailApiCalendarBusyStatus.Tentative: busyStr = "TENTATIVE"; break;
                case MailApiCalendarBusyStatus.Busy: busyStr = "BUSY"; break;
                case MailApiCalendarBusyStatus.OutOfOffice: busyStr = "BUSY"; break;
                default: busyStr = "BUSY"; break;
            }
            sb.AppendLine($"TRANSP:{(busyStr == "FREE" ? "TRANSPARENT" : "OPAQUE")}");
            sb.AppendLine($"X-MICROSOFT-CDO-BUSYSTATUS:{busyStr}");

            if (this.Organizer != null && !string.IsNullOrEmpty(this.Organizer.EmailAddress))
            {
                // The CN parameter falls back to the email address when the display name is empty.
                string orgDispName = string.IsNullOrEmpty(this.Organizer.DisplayName) ? this.Organizer.EmailAddress : this.Organizer.DisplayName!;
                sb.AppendLine($"ORGANIZER;CN={EscapeIcsText(orgDispName)}:mailto:{this.Organizer.EmailAddress}");
            }

            foreach (var attendee in this.Attendees)
            {
                // Attendees with no email address are left out entirely.
                if (!string.IsNullOrEmpty(attendee.EmailAddress))
                {
                    string partName = string.IsNullOrEmpty(attendee.DisplayName) ? attendee.EmailAddress : attendee.DisplayName!;
                    // Cc attendees become optional participants. To, Bcc and any other type become
                    // required participants.
                    string role = attendee.RecipientType == MailApiRecipientType.Cc ? "OPT-PARTICIPANT" : "REQ-PARTICIPANT";
                    sb.AppendLine($"ATTENDEE;CN={EscapeIcsText(partName)};ROLE={role}:mailto:{attendee.EmailAddress}");
                }
            }

            if (this.ReminderSet)
            {
                sb.AppendLine("BEGIN:VALARM");
                sb.AppendLine("ACTION:DISPLAY");
                // For ReminderDelta 15, this writes TRIGGER:-PT15M, which is 15 minutes before the
                // start.
                sb.AppendLine($"TRIGGER:-PT{this.ReminderDelta}M");
                sb.AppendLine($"DESCRIPTION:{EscapeIcsText(this.Subject)}");
                sb.AppendLine("END:VALARM");
            }

            sb.AppendLine("END:VEVENT");
            // iCalendar lines end in CRLF whatever the platform's line end.
            return sb.Replace(Environment.NewLine, "\r\n").ToString();
        }

        public string ToICalendar()
        {
            var sb = new StringBuilder();
            // AppendLine uses Environment.NewLine; the header lines get the CRLF that iCalendar
            // needs before the event, whose lines already end in CRLF, is added.
            sb.AppendLine("BEGIN:VCALENDAR");
            sb.AppendLine("VERSION:2.0");
            sb.AppendLine("PRODID:-//Ixsazo.Mail//MailApiCalendar//EN");
            sb.AppendLine("CALSCALE:GREGORIAN");
            sb.AppendLine("METHOD:PUBLISH");
            sb.Replace(Environment.NewLine, "\r\n");
            // Append, not AppendLine, because ToVEvent already ends with a line break.
            sb.Append(this.ToVEvent());
            sb.Append("END:VCALENDAR\r\n");
            return sb.ToString();
        }

        public static string EscapeIcsText(string? text)
        {
            // Null and empty both give an empty string.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Backslashes are escaped first so that the backslashes added for semicolons, commas
            // and line breaks are not doubled again. CRLF is replaced before the lone LF and CR so
            // that one CRLF pair becomes a single \n, not two. For example, "a;b" + CRLF + "c"
            // becomes a\;b\nc.
            return text
                .Replace("\\", "\\\\")
                .Replace(";", "\\;")
                .Replace(",", "\\,")
                .Replace("\r\n", "\\n")
                .Replace("\n", "\\n")
                .Replace("\r", "\\n");
        }

        /// <summary>
        /// Undoes EscapeIcsText in one pass, so an escaped backslash before an n stays a backslash.
        /// </summary>
        private static string UnescapeIcsText(string text)
            => System.Text.RegularExpressions.Regex.Replace(text, @"\\([\\;,nN])", m => m.Groups[1].Value is "n" or "N" ? "\n" : m.Groups[1].Value);

        /// <summary>
        /// The unescaped value of a property parameter such as CN, or null when the line has none.
        /// </summary>
        private static string? GetIcsParameter(string line, string name)
        {
            var match = System.Text.RegularExpressions.Regex.Match(line, ";" + name + @"=(""[^""]*""|(?:\\.|[^;:\\])*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? UnescapeIcsText(match.Groups[1].Value.Trim('"')) : null;
        }

        /// <summary>
        /// Creates a MailApiCalendar instance by reading and parsing an iCalendar (.ics) file.
        /// </summary>
        /// <param name="filePath">Path to the iCalendar file.</param>
        /// <returns>A parsed MailApiCalendar instance.</returns>
        /// <exception cref="FileNotFoundException">Thrown if the file is not found.</exception>
        public static MailApiCalendar FromICalendar(string filePath)
        {
            // Throws FileNotFoundException with the path before any read is tried.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The specified calendar file was not found.", filePath);
            }

            return FromICalendarString(File.ReadAllText(filePath));
        }

        /// <summary>
        /// This is a line-based reader. Lines that match none of the prefixes are skipped, and each
        /// match overwrites the earlier value. The last SUMMARY, DESCRIPTION or UID line wins; the
        /// lines of a VALARM, whose DESCRIPTION is the reminder text, are skipped.
        /// </summary>
        public static MailApiCalendar FromICalendarString(string icsContent)
        {
            // Properties absent from the content keep this instance's defaults: a new UID, start
            // now, end one hour later, and a 15-minute reminder.
            var cal = new MailApiCalendar();
            using (var reader = new StringReader(icsContent))
            {
                string? line;
                bool inAlarm = false;
                while ((line = reader.ReadLine()) != null)
                {
                    // Trimming lets the prefix checks match lines that start with whitespace.
                    line = line.Trim();
                    if (line.StartsWith("BEGIN:VALARM", StringComparison.OrdinalIgnoreCase)) inAlarm = true;
                    else if (line.StartsWith("END:VALARM", StringComparison.OrdinalIgnoreCase)) inAlarm = false;
                    if (inAlarm) continue;
                    if (line.StartsWith("SUMMARY:", StringComparison.OrdinalIgnoreCase))
                    {
                        // 8 is the length of "SUMMARY:".
                        cal.Subject = UnescapeIcsText(line.Substring(8).Trim());
                    }
                    else if (line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))
                    {
                        // 9 is the length of "LOCATION:".
                        cal.Location = UnescapeIcsText(line.Substring(9).Trim());
                    }
                    else if (line.StartsWith("DESCRIPTION:", StringComparison.OrdinalIgnoreCase))
                    {
                        // An escaped line break comes back as \n.
                        cal.Body = UnescapeIcsText(line.Substring("DESCRIPTION:".Length)).Trim();
                    }
                    else if (line.StartsWith("UID:", StringComparison.OrdinalIgnoreCase))
                    {
                        // 4 is the length of "UID:".
                        cal.Uid = line.Substring(4).Trim();
                    }
                    else if (line.StartsWith("DTSTART", StringComparison.OrdinalIgnoreCase))
                    {
                        int colonIdx = line.IndexOf(':');
                        if (colonIdx > 0)
                        {
                            var dateStr = line.Substring(colonIdx + 1).Trim();
                            string[] formats = {
                                "yyyyMMdd'T'HHmmss'Z'",
                                "yyyyMMdd'T'HHmmss",
                                "yyyyMMdd"
                            };
                            // With AssumeUniversal and AdjustToUniversal, a value without Z is
                            // read as UTC and the result has Kind Utc. An eight-digit date-only
                            // value parses to midnight UTC of that day.
                            if (DateTime.TryParseExact(dateStr, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedDate))
                            {
                                cal.StartDate = parsedDate;
                                // Only the date-only form is 8 characters long, so that length
                                // marks an all-day event. IsAllDay is only ever set true here,
                                // never reset.
                                if (dateStr.Length == 8) cal.IsAllDay = true;
                            }
                        }
                    }
                    else if (line.StartsWith("DTEND", StringComparison.OrdinalIgnoreCase))
                    {
                        int colonIdx = line.IndexOf(':');
                        if (colonIdx > 0)
                        {
                            var dateStr = line.Substring(colonIdx + 1).Trim();
                            string[] formats = {
                                "yyyyMMdd'T'HHmmss'Z'",
                                "yyyyMMdd'T'HHmmss",
                                "yyyyMMdd"
                            };
                            if (DateTime.TryParseExact(dateStr, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedDate))
                            {
                                cal.EndDate = parsedDate;
                            }
                        }
                    }
                    else if (line.StartsWith("ORGANIZER", StringComparison.OrdinalIgnoreCase))
                    {
                        int emailIdx = line.IndexOf("mailto:", StringComparison.OrdinalIgnoreCase);
                        // 7 is the length of "mailto:". The address doubles as the display name
                        // when there is no CN parameter.
                        if (emailIdx > 0)
                        {
                            var email = line.Substring(emailIdx + 7).Trim();
                            cal.Organizer = new MailApiElectronicAddress(email, GetIcsParameter(line, "CN") ?? email, "SMTP");
                        }
                    }
                    else if (line.StartsWith("ATTENDEE", StringComparison.OrdinalIgnoreCase))
                    {
                        // Optional participants are read back as Cc, the others as To, the way
                        // ToVEvent writes them.
                        int emailIdx = line.IndexOf("mailto:", StringComparison.OrdinalIgnoreCase);
                        if (emailIdx > 0)
                        {
                            var email = line.Substring(emailIdx + 7).Trim();
                            var type = string.Equals(GetIcsParameter(line, "ROLE"), "OPT-PARTICIPANT", StringComparison.OrdinalIgnoreCase) ? MailApiRecipientType.Cc : MailApiRecipientType.To;
                            cal.Attendees.Add(new MailApiCalendarAttendee(email, GetIcsParameter(line, "CN") ?? email, type));
                        }
                    }
                }
            }
            return cal;
        }


    }

    /// <summary>
    /// Represents an electronic address (email) containing address, display name, and address type.
    /// </summary>
    public class MailApiElectronicAddress
    {
        /// <summary>
        /// Gets or sets the email address.
        /// </summary>
        public string EmailAddress
        {
            get => this.emailAddress;
            set => this.emailAddress = value;
        }
        private string emailAddress = string.Empty;

        /// <summary>
        /// Gets or sets the display name of the recipient.
        /// </summary>
        public string DisplayName
        {
            get => this.displayName;
            set => this.displayName = value;
        }
        private string displayName = string.Empty;

        /// <summary>
        /// Gets or sets the address type (e.g., SMTP).
        /// </summary>
        public string AddressType
        {
            get => this.addressType;
            set => this.addressType = value;
        }
        private string addressType = "SMTP";


        /// <summary>
        /// Initializes a new instance of the <see cref="MailApiElectronicAddress"/> class.
        /// </summary>
        public MailApiElectronicAddress()
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="MailApiElectronicAddress"/> class.
        /// </summary>
        /// <param name="emailAddress">The email address.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="addressType">The address type (e.g., SMTP).</param>
        public MailApiElectronicAddress(string emailAddress, string displayName = "", string addressType = "SMTP")
        {
            this.EmailAddress = emailAddress;
            this.DisplayName = displayName;
            this.AddressType = addressType;
        }
    }


    /// <summary>
    /// Represents a collection of attendees (recipients) for an appointment.
    /// </summary>
    public class MailApiCalendarAttendees : List<MailApiCalendarAttendee>
    {
        public MailApiCalendarAttendees() : base() { }
    }


    /// <summary>
    /// Represents an attendee of an appointment.
    /// </summary>
    public class MailApiCalendarAttendee
    {
        /// <summary>
        /// Gets or sets the email address of the attendee.
        /// </summary>
        public string EmailAddress
        {
            get => this.emailAddress;
            set => this.emailAddress = value;
        }
        private string emailAddress = string.Empty;

        /// <summary>
        /// Gets or sets the display name of the attendee.
        /// </summary>
        public string DisplayName
        {
            get => this.displayName;
            set => this.displayName = value;
        }
        private string displayName = string.Empty;

        /// <summary>
        /// Gets or sets the recipient type of the attendee (To, CC, Bcc).
        /// </summary>
        public MailApiRecipientType RecipientType
        {
            get => this.recipientType;
            set => this.recipientType = value;
        }
        private MailApiRecipientType recipientType = MailApiRecipientType.To;


        /// <summary>
        /// Initializes a new instance of the <see cref="MailApiCalendarAttendee"/> class.
        /// </summary>
        public MailApiCalendarAttendee()
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="MailApiCalendarAttendee"/> class.
        /// </summary>
        /// <param name="emailAddress">The email address.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="recipientType">The recipient type.</param>
        public MailApiCalendarAttendee(string emailAddress, string displayName = "", MailApiRecipientType recipientType = MailApiRecipientType.To)
        {
            this.EmailAddress = emailAddress;
            this.DisplayName = displayName;
            this.RecipientType = recipientType;
        }
    }

    /// <summary>
    /// Represents the recurrence pattern of a MailApiCalendar event.
    /// </summary>
    public class MailApiCalendarEventRecurrence
    {
        public string Pattern
        {
            get => this.pattern;
            set => this.pattern = value;
        }
        private string pattern = string.Empty;

        public int Occurrences
        {
            get => this.occurrences;
            set => this.occurrences = value;
        }
        private int occurrences = 1;

        public DateTime? EndDate
        {
            get => this.endDate;
            set => this.endDate = value;
        }
        private DateTime? endDate = null;
    }

    /// <summary>
    /// Represents a collection of MailApiCalendar appointments.
    /// </summary>
    public class MailApiCalendarCollection : List<MailApiCalendar>
    {
        public MailApiCalendarCollection() : base() { }
        public MailApiCalendarCollection(IEnumerable<MailApiCalendar> collection) : base(collection) { }

        /// <summary>
        /// Writes every item, in list order, through one writer that is disposed when the loop
        /// ends.
        /// </summary>
        public void Save(string filePath)
        {
            using (var writer = new Calendar.CalendarWriter(filePath))
            {
                foreach (var cal in this)
                {
                    writer.Write(cal);
                }
            }
        }

        public void Save(Stream stream)
        {
            using (var writer = new Calendar.CalendarWriter(stream, true))
            {
                foreach (var cal in this)
                {
                    writer.Write(cal);
                }
            }
        }

        public string ToICalendar()
        {
            using (var ms = new MemoryStream())
            {
                this.Save(ms);
                // The bytes are read only after Save has returned, so they hold everything it
                // wrote, decoded as UTF-8.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }


}
