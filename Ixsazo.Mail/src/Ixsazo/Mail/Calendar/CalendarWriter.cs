using System;
using System.IO;
using System.Text;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Calendar
{
    /// <summary>
    /// Writes appointments into one iCalendar stream: the calendar header on the first write,
    /// one VEVENT per appointment, and the calendar end when disposed.
    /// </summary>
    public class CalendarWriter : IDisposable
    {
        private readonly StreamWriter writer;
        private bool started;
        private bool disposed;

        public CalendarWriter(string path)
            : this(new FileStream(path, FileMode.Create, FileAccess.Write), false)
        {
        }

        /// <summary>
        /// With leaveOpen false, disposing the writer also closes the stream; the path constructor
        /// relies on that.
        /// </summary>
        public CalendarWriter(Stream stream, bool leaveOpen)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            // UTF-8 without a byte order mark, and CRLF line ends for the header lines written
            // here.
            writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen) { NewLine = "\r\n" };
        }

        public void Write(MailApiCalendar appointment)
        {
            if (appointment == null) throw new ArgumentNullException(nameof(appointment));
            Start();
            // The VEVENT text is written as given, so its own line breaks are kept.
            writer.Write(appointment.ToVEvent());
        }

        private void Start()
        {
            if (started) return;
            started = true;
            writer.WriteLine("BEGIN:VCALENDAR");
            writer.WriteLine("VERSION:2.0");
            writer.WriteLine("PRODID:-//Ixsazo.Mail//MailApiCalendar//EN");
            writer.WriteLine("CALSCALE:GREGORIAN");
            writer.WriteLine("METHOD:PUBLISH");
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so END:VCALENDAR is written once.
            if (disposed) return;
            disposed = true;
            // A writer that never got an appointment still produces a calendar with its header and
            // end.
            Start();
            writer.WriteLine("END:VCALENDAR");
            writer.Dispose();
        }
    }
}
