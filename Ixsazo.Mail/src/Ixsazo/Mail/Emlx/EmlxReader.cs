using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ixsazo.Mail.Emlx
{
    /// <summary>
    /// Provides functionality to read EMLX files and return MailMessage objects.
    /// </summary>
    public static class EmlxReader
    {
        /// <summary>
        /// Reads an EMLX file and returns an OutlookMessage (MAPI message).
        /// </summary>
        /// <param name="filePath">The path to the EMLX file to read</param>
        /// <returns>An OutlookMessage representing the EMLX file content</returns>
        public static MailApi.OutlookMessage ReadFromFile(string filePath)
        {
            // Only this entry point checks that the file exists, so a missing path raises
            // FileNotFoundException with the path attached. The other file readers get whatever
            // the FileStream constructor throws.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The specified file was not found.", filePath);
            }

            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return ReadFromStream(fileStream);
            }
        }

        /// <summary>
        /// Reads an EMLX file and returns an OutlookMessage (MAPI message).
        /// Alias for ReadFromFile.
        /// </summary>
        /// <param name="filePath">The path to the EMLX file to read</param>
        /// <returns>An OutlookMessage representing the EMLX file content</returns>
        public static MailApi.OutlookMessage FromFile(string filePath) => ReadFromFile(filePath);

        /// <summary>
        /// Reads an EMLX message from a stream and returns an OutlookMessage.
        /// </summary>
        /// <param name="stream">The stream containing the EMLX data</param>
        /// <returns>An OutlookMessage representing the EMLX file content</returns>
        public static MailApi.OutlookMessage ReadFromStream(Stream stream)
        {
            // Metadata is null when the length line is not a positive integer. It is also null
            // when no bytes follow the message.
            var (emailContent, metadata) = ReadEmlxInternal(stream);

            var outlookMessage = MailApi.OutlookMessage.FromEml(emailContent);

            // Apply metadata from plist
            if (metadata != null)
            {
                // The read flag is only ever added here. A plist that marks the message unread
                // never clears a Read flag the message already carries.
                if (metadata.IsRead)
                {
                    outlookMessage.Flags |= Common.MailApiMessageFlags.Read;
                }
                // Set delivery time if not already set
                if ((metadata.DateReceived!.HasValue) && (!outlookMessage.DeliveryTime.HasValue))
                {
                    // The plist date is used only when the parsed message has no delivery time, so
                    // a date from the message itself takes precedence.
                    outlookMessage.DeliveryTime = metadata.DateReceived;
                }
            }

            return outlookMessage;
        }

        /// <summary>
        /// Reads an EMLX file and returns a Mime MailMessage.
        /// </summary>
        /// <param name="filePath">The path to the EMLX file to read</param>
        /// <returns>A MailMessage representing the EMLX file content</returns>
        public static Mime.MailMessage ReadMailMessageFromFile(string filePath)
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var (emailContent, metadata) = ReadEmlxInternal(fileStream);

                var mailMessage = Mime.MailMessage.FromEml(emailContent);

                // Apply metadata from plist
                if (metadata != null)
                {
                    // Unlike the MAPI path, this overwrites the date from the message headers
                    // whenever the plist has one.
                    if ((metadata.DateReceived!.HasValue))
                    {
                        mailMessage.Date = metadata.DateReceived.Value;
                    }
                }

                return mailMessage;
            }
        }

        /// <summary>
        /// Reads only the metadata from an EMLX file without parsing the full message content.
        /// </summary>
        /// <param name="filePath">The path to the EMLX file</param>
        /// <returns>The EmlxMetadata from the file's plist, or default metadata if not found</returns>
        public static EmlxMetadata ReadMetadataFromFile(string filePath)
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var (_, metadata) = ReadEmlxInternal(fileStream);
                // When the file has no footer, default metadata is returned, so this method never
                // returns null.
                return metadata ?? new EmlxMetadata();
            }
        }

        /// <summary>
        /// Internal method that reads EMLX content and metadata from a stream.
        /// </summary>
        private static (string emailContent, EmlxMetadata? metadata) ReadEmlxInternal(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // Read the first line to get the length
            var lineBytes = new List<byte>();
            int b;
            // The length line is read byte by byte so the stream stops exactly after the first
            // '\n'. A buffering reader would consume bytes belonging to the message. Dropping '\r'
            // lets a CRLF line end parse too.
            while ((b = stream.ReadByte()) != -1)
            {
                if (b == '\n') break;
                if (b != '\r') lineBytes.Add((byte)b);
            }

            // For example, the bytes "1234\r\n" leave "1234" here.
            var lengthText = Encoding.ASCII.GetString(lineBytes.ToArray()).Trim();

            // A missing, non-numeric, zero or negative length sends the whole stream back as text
            // without metadata. Resetting Position needs a seekable stream. leaveOpen keeps the
            // caller's stream undisposed.
            if (!int.TryParse(lengthText, out int length) || length <= 0)
            {
                // Fallback: try reading all as plain text (no XML metadata)
                stream.Position = 0;
                using (var reader = new StreamReader(stream, Encoding.UTF8, true, -1, true))
                {
                    return (reader.ReadToEnd(), null);
                }
            }

            // Now read exactly 'length' bytes - this is the email content
            string emailContent;
            using (var emailBuffer = new MemoryStream())
            {
                var chunk = new byte[81920];
                // At most 'length' bytes are consumed. If the stream ends early, the loop stops
                // and the shorter content is returned without an error.
                int remaining = length;
                int bytesRead;
                while (remaining > 0)
                {
                    bytesRead = stream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (bytesRead == 0) break;
                    emailBuffer.Write(chunk, 0, bytesRead);
                    remaining -= bytesRead;
                }
                // GetBuffer avoids a copy, but its array can be longer than the data written, so
                // the explicit Length bounds the decode.
                emailContent = Encoding.UTF8.GetString(emailBuffer.GetBuffer(), 0, (int)emailBuffer.Length);
            }

            // Now the rest of the stream contains the XML metadata/plist footer
            EmlxMetadata? metadata = null;
            using (var ms = new MemoryStream())
            {
                // Everything after the counted message bytes is treated as the footer.
                stream.CopyTo(ms);
                var xmlBytes = ms.ToArray();
                if (xmlBytes.Length > 0)
                {
                    metadata = ParsePlistFooter(Encoding.UTF8.GetString(xmlBytes).Trim());
                }
            }

            return (emailContent, metadata);
        }

        /// <summary>
        /// Parses the XML plist footer from an EMLX file.
        /// </summary>
        private static EmlxMetadata ParsePlistFooter(string plistXml)
        {
            var metadata = new EmlxMetadata();

            if (string.IsNullOrWhiteSpace(plistXml))
                return metadata;

            // Any exception while parsing returns the fields already set, without rethrowing.
            try
            {
                // Find the dict start - handles both <dict> and <!DOCTYPE plist>...<plist version="1.0"><dict>
                int dictStart = plistXml.IndexOf("<dict>", StringComparison.OrdinalIgnoreCase);
                int dictEnd = plistXml.LastIndexOf("</dict>", StringComparison.OrdinalIgnoreCase);

                // With no usable dict, the defaults are returned, including the default Flags
                // value.
                if (dictStart < 0 || dictEnd <= dictStart)
                    return metadata;

                // Only the text between the outer "<dict>" (6 characters) and "</dict>" is kept,
                // so the pattern below matches its elements rather than the whole dict.
                string dictContent = plistXml.Substring(dictStart + 6, dictEnd - dictStart - 6);

                // Parse key-value pairs using a regular expression
                var matches = System.Text.RegularExpressions.Regex.Matches(
                    dictContent,
                    @"<(key|string|integer|real|true|false|data|date|array|dict)(?:\s[^>]*)?>(.*?)</\1>|<(true|false)\s*/>",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

                // A <key> element names the value element that follows it.
                string? key = null;
                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    if (match.Groups[1].Value.Equals("key", StringComparison.OrdinalIgnoreCase))
                    {
                        key = match.Groups[2].Value.Trim();
                        continue;
                    }
                    if (key == null) continue;

                    string value = (match.Groups[3].Success ? match.Groups[3].Value : match.Groups[2].Value).Trim();

                    switch (key.ToLowerInvariant())
                    {
                        case "flags":
                            if (long.TryParse(value, out long flags))
                                metadata.Flags = flags;
                            break;
                        case "conversation-id":
                            if (long.TryParse(value, out long convId))
                                metadata.ConversationId = convId;
                            break;
                        case "date-received":
                            // The value is read as seconds since the Unix epoch; for example, 0
                            // gives 1970-01-01 00:00 UTC. A value outside DateTimeOffset's range
                            // throws and ends parsing through the catch below.
                            if (long.TryParse(value, out long dateReceived))
                                metadata.DateReceived = DateTimeOffset.FromUnixTimeSeconds(dateReceived).UtcDateTime;
                            break;
                        case "date-last-viewed":
                            if (long.TryParse(value, out long dateViewed))
                                metadata.DateLastViewed = DateTimeOffset.FromUnixTimeSeconds(dateViewed).UtcDateTime;
                            break;
                        case "remote-id":
                            metadata.RemoteId = value;
                            break;
                        case "subject":
                            metadata.Subject = value;
                            break;
                        default:
                            // CustomProperties compares keys case-insensitively, so a later key
                            // that differs only in case overwrites an earlier one.
                            metadata.CustomProperties[key] = value;
                            break;
                    }
                    key = null;
                }
            }
            catch
            {
                // If parsing fails, return the metadata collected so far
            }

            return metadata;
        }
    }
}
