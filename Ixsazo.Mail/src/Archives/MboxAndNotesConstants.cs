/*
 * Constants for mbox archives and for message fields identified by numeric code or by name; const
 * values are compiled into each place that uses them.
 */
namespace Archives
{
    internal static class MboxConstants
    {
        /// <summary>
        /// A line beginning with this prefix starts a new mbox message; the trailing space is part
        /// of the prefix.
        /// </summary>
        public const string MboxFromPrefix = "From ";
        /// <summary>
        /// The leading '&gt;' keeps a body line that begins with the separator from being read as a
        /// new message.
        /// </summary>
        public const string MboxQuotedFromPrefix = ">From ";
        /// <summary>
        /// Custom .NET format with abbreviated day and month names, zero-padded day, 24-hour time
        /// and four-digit year; the names follow the culture used to format or parse.
        /// </summary>
        public const string MboxDateFormat = "ddd MMM dd HH:mm:ss yyyy";
    }

    internal static class MessagePropertyNames
    {
        public const ushort PropertyCode01 = 6656;
        /// <summary>
        /// PropertyCode02 to PropertyCode13 are distinct single bits, so any OR of them can be
        /// split apart again.
        /// </summary>
        public const uint PropertyCode02 = 1;
        public const uint PropertyCode03 = 2;
        public const uint PropertyCode04 = 4;
        public const uint PropertyCode05 = 8;
        public const uint PropertyCode06 = 16;
        public const uint PropertyCode07 = 32;
        public const uint PropertyCode08 = 64;
        public const uint PropertyCode09 = 128;
        public const uint PropertyCode10 = 256;
        public const uint PropertyCode11 = 512;
        public const uint PropertyCode12 = 1024;
        public const uint PropertyCode13 = 2048;
        public const ushort PropertyCode14 = 0;
        public const ushort PropertyCode15 = 1;
        public const ushort PropertyCode16 = 4;
        public const ushort PropertyCode17 = 256;
        public const ushort PropertyCode18 = 261;
        public const ushort PropertyCode19 = 517;
        public const ushort PropertyCode20 = 768;
        public const ushort PropertyCode21 = 1024;
        public const ushort PropertyCode22 = 6400;
        public const byte PropertyCode23 = 0;
        public const byte PropertyCode24 = 1;
        public const byte PropertyCode25 = 2;
        public const string SubjectName = "Subject";
        public const string FromName = "From";
        public const string SendToName = "SendTo";
        public const string CopyToName = "CopyTo";
        public const string BlindCopyToName = "BlindCopyTo";
        public const string PostedDateName = "PostedDate";
        public const string DeliveredDateName = "DeliveredDate";
        public const string BodyName = "Body";
        public const string FileAttachmentName = "$FILE";
        public const string MessageIdName = "Message-ID";
        public const string CategoriesName = "Categories";
        public const string ImportanceName = "Importance";
    }
}
