using System;
using System.IO;
using System.Text;

namespace Ixsazo.Mail.Emlx
{
    /// <summary>
    /// Provides functionality to write MailMessage objects to EMLX files.
    /// EMLX files contain the email content followed by an XML plist footer with metadata.
    /// </summary>
    public static class EmlxWriter
    {
        /// <summary>
        /// Saves an OutlookMessage (MAPI message) to a file in EMLX format.
        /// </summary>
        public static void Save(MailApi.OutlookMessage message, string filePath, EmlxMetadata? metadata = null)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));
            }

            // FileMode.Create truncates an existing file at this path.
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Save(message, fileStream, metadata);
            }
        }

        /// <summary>
        /// Saves an OutlookMessage (MAPI message) to a stream in EMLX format.
        /// </summary>
        public static void Save(MailApi.OutlookMessage message, Stream stream, EmlxMetadata? metadata = null)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            // Convert message to EML
            string emlContent = message.ToEml();

            // The length line counts UTF-8 bytes, not characters; for example, "é" counts as 2.
            // The reader reads exactly this many bytes.
            byte[] emailBytes = Encoding.UTF8.GetBytes(emlContent);

            // Create metadata from message
            if (metadata == null)
            {
                // A metadata object passed in by the caller is modified in place: read flag,
                // received date and subject.
                metadata = new EmlxMetadata();
            }

            // Set read flag based on message flags
            if ((message.Flags & Common.MailApiMessageFlags.Read) != 0)
            {
                // The read bit is only set, never cleared, so a read flag already present in the
                // caller's metadata survives an unread message.
                metadata.IsRead = true;
            }

            if ((message.DeliveryTime.HasValue) && (!metadata.DateReceived.HasValue))
            {
                metadata.DateReceived = message.DeliveryTime.Value;
            }

            if (string.IsNullOrEmpty(metadata.Subject))
            {
                metadata.Subject = message.Subject;
            }

            // Generate plist footer
            string plistXml = CreatePlistFooter(metadata);
            byte[] plistBytes = Encoding.UTF8.GetBytes(plistXml);

            // Write length as first line
            var lengthLine = Encoding.ASCII.GetBytes($"{emailBytes.Length}\n");
            // The order is fixed: length line, message bytes, then footer. The reader takes
            // whatever follows the counted bytes as the plist.
            stream.Write(lengthLine, 0, lengthLine.Length);

            // Write email content (which goes right after the length line)
            stream.Write(emailBytes, 0, emailBytes.Length);

            // Write plist XML at the end
            stream.Write(plistBytes, 0, plistBytes.Length);
        }

        /// <summary>
        /// Saves a MailMessage to a file in EMLX format.
        /// </summary>
        public static void Save(Mime.MailMessage message, string filePath, EmlxMetadata? metadata = null)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Converting to the MAPI message routes both message types through the same writer.
            Save(message.ToMapiMessage(), filePath, metadata);
        }

        /// <summary>
        /// Writes a MAPI message to a file in EMLX format.
        /// </summary>
        public static void WriteToFile(MailApi.OutlookMessage message, string filePath)
        {
            Save(message, filePath);
        }

        /// <summary>
        /// Writes a Mime message to a file in EMLX format.
        /// </summary>
        public static void WriteToFile(Mime.MailMessage message, string filePath)
        {
            Save(message, filePath);
        }

        /// <summary>
        /// Creates an XML plist footer from EMLX metadata.
        /// </summary>
        private static string CreatePlistFooter(EmlxMetadata metadata)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            stringBuilder.AppendLine("<!DOCTYPE plist PUBLIC \"-//Apple Computer//DTD PLIST 1.0//EN\" \"http://www.apple.com/DTDs/PropertyList-1.0.dtd\">");
            stringBuilder.AppendLine("<plist version=\"1.0\">");
            stringBuilder.AppendLine("<dict>");

            // Flags
            stringBuilder.AppendLine("    <key>flags</key>");
            // Flags is always written, even when it still holds the default value.
            stringBuilder.AppendLine($"    <integer>{metadata.Flags}</integer>");

            // Conversation ID
            if (metadata.ConversationId.HasValue)
            {
                stringBuilder.AppendLine("    <key>conversation-id</key>");
                stringBuilder.AppendLine($"    <integer>{metadata.ConversationId.Value}</integer>");
            }

            // Date received (Unix timestamp)
            long dateReceived = new DateTimeOffset(metadata.DateReceived ?? DateTime.UtcNow).ToUnixTimeSeconds();
            // When no received date is set, the current time is written, so every footer carries
            // date-received.
            stringBuilder.AppendLine("    <key>date-received</key>");
            stringBuilder.AppendLine($"    <integer>{dateReceived}</integer>");

            // Optional fields
            if (!string.IsNullOrEmpty(metadata.RemoteId))
            {
                stringBuilder.AppendLine("    <key>remote-id</key>");
                stringBuilder.AppendLine($"    <string>{XmlEscape(metadata.RemoteId)}</string>");
            }

            if (!string.IsNullOrEmpty(metadata.Subject))
            {
                stringBuilder.AppendLine("    <key>subject</key>");
                stringBuilder.AppendLine($"    <string>{XmlEscape(metadata.Subject)}</string>");
            }

            // Custom properties
            foreach (var kvp in metadata.CustomProperties)
            {
                // Custom keys are written after the fixed ones. A custom key with the same name as
                // a fixed key therefore appears twice in the dict.
                stringBuilder.AppendLine("    <key>" + XmlEscape(kvp.Key) + "</key>");
                stringBuilder.AppendLine($"    <string>{XmlEscape(kvp.Value)}</string>");
            }

            stringBuilder.AppendLine("</dict>");
            stringBuilder.AppendLine("</plist>");

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Escapes XML special characters.
        /// </summary>
        private static string XmlEscape(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // '&' is replaced first so that the entities added by the later replacements are not
            // escaped a second time.
            return text!.Replace("&", "&amp;")
                     .Replace("<", "&lt;")
                     .Replace(">", "&gt;")
                     .Replace("\"", "&quot;")
                     .Replace("'", "&apos;");
        }
    }
}
