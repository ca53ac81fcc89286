/*
 * Represents a sticky note as a MailApi item and converts it to and from an OutlookMessage. The
 * parameterless constructor sets the sticky-note message class and every other constructor chains
 * to it, so a new note gets that class plus the default colour, size and position from its field
 * initializers. The OutlookMessage constructor reads the subject, bodies, class, entry id, five
 * note properties, a creation time and the attachments. GetUnderlyingMessage writes the same
 * values back, so a note read from a message and rebuilt keeps them.
 */
using System;
using Ixsazo.Mail.Common;
using StringTables;

namespace Ixsazo.Mail.MailApi
{
    /// <summary>
    /// MailApi sticky note item.
    /// </summary>
    public class MailApiNote : MailApiMessageItemBase
    {
        /// <summary>
        /// Each tag holds the property id in its high 16 bits and the type code in its low 16 bits,
        /// the split MailApiProperty.Id and Type use; all five share type 0x0003 and are read and
        /// written as int.
        /// </summary>
        private const uint PR_NOTE_COLOR = 0x8B000003;
        private const uint PR_NOTE_WIDTH = 0x8B020003;
        private const uint PR_NOTE_HEIGHT = 0x8B030003;
        private const uint PR_NOTE_X = 0x8B040003;
        private const uint PR_NOTE_Y = 0x8B050003;

        /// <summary>
        /// These defaults survive when a source message lacks the matching property: a yellow 200
        /// by 166 note at (100, 100).
        /// </summary>
        private NoteColor _color = NoteColor.Yellow;
        private int _width = 200;
        private int _height = 166;
        private int _xPosition = 100;
        private int _yPosition = 100;
        /// <summary>
        /// Captured at construction; the message constructor always replaces it, so this value only
        /// lasts for notes built from scratch.
        /// </summary>
        private DateTime _creationDate = DateTime.UtcNow;

        public MailApiNote()
        {
            MessageClass = Ixsazo.Mail.MailApi.Constants.IPM_STICKY_NOTE;
        }

        public MailApiNote(string subject, string body) : this()
        {
            Subject = subject;
            Body = body;
        }

        public MailApiNote(string subject, string body, NoteColor color) : this(subject, body)
        {
            Color = color;
        }

        /// <summary>
        /// Runs this() first, so MessageClass already holds the sticky-note class before the
        /// message's values are copied over it.
        /// </summary>
        public MailApiNote(OutlookMessage message) : this()
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            Subject = message.Subject;
            Body = message.Body;
            BodyHtml = message.BodyHtml;
            BodyRtf = message.BodyRtf;
            // A null, empty or whitespace-only class in the message keeps the sticky-note class
            // instead of overwriting it.
            MessageClass = string.IsNullOrWhiteSpace(message.MessageClass)
                ? Ixsazo.Mail.MailApi.Constants.IPM_STICKY_NOTE
                : message.MessageClass;

            ItemId = message.EntryId;

            // Note-specific properties
            var color = message.GetNullableInt32Property(PR_NOTE_COLOR);
            // Each note property is applied only when present; a missing one leaves the field
            // default, e.g. no width property keeps Width at 200.
            if (color.HasValue)
            {
                Color = (NoteColor)color.Value;
            }

            var width = message.GetNullableInt32Property(PR_NOTE_WIDTH);
            if (width.HasValue)
            {
                Width = width.Value;
            }

            var height = message.GetNullableInt32Property(PR_NOTE_HEIGHT);
            if (height.HasValue)
            {
                Height = height.Value;
            }

            var x = message.GetNullableInt32Property(PR_NOTE_X);
            if (x.HasValue)
            {
                XPosition = x.Value;
            }

            var y = message.GetNullableInt32Property(PR_NOTE_Y);
            if (y.HasValue)
            {
                YPosition = y.Value;
            }

            // Prefers the submit time, then the delivery time, then the current UTC time;
            // GetUnderlyingMessage writes CreationDate into both of the first two, so a rebuilt
            // note reads it back unchanged.
            CreationDate = message.ClientSubmitTime ?? message.DeliveryTime ?? DateTime.UtcNow;

            foreach (var att in message.Attachments)
            {
                Attachments.Add(att);
            }
        }

        public override MailApiItemType SupportedType => MailApiItemType.Note;

        public NoteColor Color
        {
            get => _color;
            set => _color = value;
        }

        public int Width
        {
            get => _width;
            set => _width = value;
        }

        public int Height
        {
            get => _height;
            set => _height = value;
        }

        public int XPosition
        {
            get => _xPosition;
            set => _xPosition = value;
        }

        public int YPosition
        {
            get => _yPosition;
            set => _yPosition = value;
        }

        public DateTime CreationDate
        {
            get => _creationDate;
            set => _creationDate = value;
        }

        public override OutlookMessage GetUnderlyingMessage()
        {
            // Builds a fresh message on every call from the current property values; the two
            // leading arguments come from StringTable lookups.
            var message = new OutlookMessage(StringTable.ghy(), StringTable.etx(), Subject, Body)
            {
                MessageClass = MessageClass,
                EntryId = ItemId,
                ClientSubmitTime = CreationDate,
                DeliveryTime = CreationDate
            };

            // Empty bodies are skipped just like null ones, so an empty string never reaches the
            // message.
            if (!string.IsNullOrEmpty(BodyHtml))
            {
                message.BodyHtml = BodyHtml;
            }

            if (!string.IsNullOrEmpty(BodyRtf))
            {
                message.BodyRtf = BodyRtf;
            }

            // Note-specific props
            message.SetProperty(new MailApiProperty(PR_NOTE_COLOR, (int)Color));
            // These and the colour above are written unconditionally, so defaults such as width
            // 200 appear in every built message.
            message.SetProperty(new MailApiProperty(PR_NOTE_WIDTH, Width));
            message.SetProperty(new MailApiProperty(PR_NOTE_HEIGHT, Height));
            message.SetProperty(new MailApiProperty(PR_NOTE_X, XPosition));
            message.SetProperty(new MailApiProperty(PR_NOTE_Y, YPosition));

            // Only attachments are carried; a note neither reads nor writes recipients.
            foreach (var att in Attachments)
            {
                message.Attachments.Add(att);
            }

            return message;
        }
    }
}
