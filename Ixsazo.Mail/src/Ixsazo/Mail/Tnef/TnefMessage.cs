/*
 * Reads and writes TNEF 1.0 streams and converts them to and from OutlookMessage. Load checks the
 * signature, reads the key, then reads attributes one at a time until TnefAttribute.Read returns
 * null. Message-level attributes fill the typed fields, Properties and Recipients.
 * Attachment-level attributes are gathered in local state until FinalizeCurrentAttachment turns
 * them into a MailApiAttachment. Save writes the same attributes back in a fixed order: header,
 * message attributes, a property block, recipients, then one attribute group per attachment that
 * starts with the render-data attribute, which is the boundary Load uses to split attachments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Archives;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.MailApi;

namespace Ixsazo.Mail.Tnef
{
    /// <summary>
    /// Represents a message loaded from a Microsoft TNEF 1.0 file
    /// </summary>
    public class TnefMessage
    {
        /// <summary>
        /// TNEF Key used to identify the file/stream
        /// </summary>
        public ushort Key { get; set; }

        /// <summary>
        /// Message class string (from attMessageClass)
        /// </summary>
        public string MessageClass { get; set; } = "IPM.Note";

        /// <summary>
        /// Message subject
        /// </summary>
        public string Subject { get; set; } = string.Empty;

        /// <summary>
        /// Message plain text body
        /// </summary>
        public string Body { get; set; } = string.Empty;

        /// <summary>
        /// Message HTML body (optional)
        /// </summary>
        public string? BodyHtml { get; set; }

        /// <summary>
        /// Message RTF body (optional, decompressed)
        /// </summary>
        public string? BodyRtf { get; set; }

        /// <summary>
        /// Message importance flag
        /// </summary>
        public MailApiImportance Importance { get; set; } = MailApiImportance.Normal;

        /// <summary>
        /// Date/time the message was sent (PrSentTime equivalent)
        /// </summary>
        public DateTime? DateSent { get; set; }

        /// <summary>
        /// Date/time the message was received (PrMessageDeliveryTime equivalent)
        /// </summary>
        public DateTime? DateReceived { get; set; }

        /// <summary>
        /// Sender email address (PrSenderEmailAddress)
        /// </summary>
        public string SenderEmailAddress { get; set; } = string.Empty;

        /// <summary>
        /// Sender name / display name (PrSenderName)
        /// </summary>
        public string SenderName { get; set; } = string.Empty;

        /// <summary>
        /// List of recipients parsed from attRecipTable
        /// </summary>
        public List<MailApiRecipient> Recipients { get; } = new List<MailApiRecipient>();

        /// <summary>
        /// List of attachments parsed from the attachment attributes
        /// </summary>
        public List<MailApiAttachment> Attachments { get; } = new List<MailApiAttachment>();

        /// <summary>
        /// MAPI/Outlook properties extracted from the message attributes
        /// </summary>
        public List<MailApiProperty> Properties { get; } = new List<MailApiProperty>();

        /// <summary>
        /// All raw TNEF attributes encountered during parsing
        /// </summary>
        public List<TnefAttribute> RawAttributes { get; } = new List<TnefAttribute>();

        /// <summary>
        /// Detects if a stream contains a valid TNEF 1.0 header (signature 0x223E9F78)
        /// </summary>
        /// <param name="stream">Stream to inspect (position will be restored)</param>
        /// <returns>True if the stream contains a TNEF signature</returns>
        public static bool IsTnef(Stream stream)
        {
            // A null or unreadable stream simply yields false rather than throwing, so callers can
            // probe anything.
            if (stream == null || !stream.CanRead)
            {
                return false;
            }

            // A stream that cannot seek cannot be put back after the probe, so it is not read.
            if (!stream.CanSeek)
            {
                return false;
            }

            // The starting position is kept so that the finally block can put the stream back even
            // when true is returned, leaving it ready for Load.
            var initialPos = stream.Position;
            try
            {
                // Fewer than four bytes left from the current position cannot hold the signature,
                // and ReadUInt32 would otherwise throw EndOfStreamException.
                if (stream.Length - initialPos < 4)
                {
                    return false;
                }

                // leaveOpen keeps the caller's stream alive when the reader is disposed at the end
                // of the try block.
                using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

                // BinaryReader reads little-endian, so the bytes 78 9F 3E 22 give the expected
                // value.
                var signature = reader.ReadUInt32();
                return signature == 574529400u;
            }
            catch
            {
                return false;
            }
            finally
            {
                // This runs on every exit path, including the catch, so a failed probe never
                // leaves the stream moved.
                stream.Position = initialPos;
            }
        }

        /// <summary>
        /// Detects if a file contains a valid TNEF 1.0 header
        /// </summary>
        public static bool IsTnef(string filePath)
        {
            // A missing path returns false instead of letting File.OpenRead throw.
            if (!File.Exists(filePath))
            {
                return false;
            }

            // The file stream is disposed when the method returns, after the stream overload has
            // restored its position.
            using var fs = File.OpenRead(filePath);
            return IsTnef(fs);
        }

        /// <summary>
        /// Loads a TNEF message from a stream (pure C#, cross-platform)
        /// </summary>
        public static TnefMessage Load(Stream stream, TnefLoadOptions? options = null)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            // With no options, a default TnefLoadOptions supplies PreferredTextEncoding for every
            // text and property decode below.
            options ??= new TnefLoadOptions();

            // Unlike IsTnef, Load never restores the position, so the stream is left wherever
            // attribute reading stopped.
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

            // A stream shorter than four bytes makes ReadUInt32 throw EndOfStreamException before
            // this check is reached.
            var signature = reader.ReadUInt32();
            if (signature != 574529400u)
            {
                throw new InvalidDataException($"Invalid TNEF signature. Expected 0x{574529400u:X8}, got 0x{signature:X8}.");
            }

            // The two bytes after the signature are the key; Save writes Key back in the same
            // place.
            var message = new TnefMessage
            {
                Key = reader.ReadUInt16()
            };

            // Track current attachment being parsed
            var currentAttachmentProperties = new List<MailApiProperty>();
            // These locals hold the attachment being assembled; they are passed by ref so that
            // FinalizeCurrentAttachment can reset them after adding the attachment.
            var currentAttachmentFileName = string.Empty;
            byte[]? currentAttachmentData = null;
            DateTime? currentAttachmentCreateTime = null;
            DateTime? currentAttachmentModifyTime = null;

            TnefAttribute? attribute;
            // Attributes whose level is neither Message nor Attachment, and tags not listed in the
            // switches, are kept only in RawAttributes.
            while ((attribute = TnefAttribute.Read(reader)) != null)
            {
                // Every attribute is recorded, including those that also fill a typed field.
                message.RawAttributes.Add(attribute);

                if (attribute.Level == TnefLevel.Message)
                {
                    switch (attribute.Tag)
                    {
                        case 98308u: // attSubject
                            // Trailing NULs are trimmed because the stored string may end in a
                            // terminator. attSubject assigns unconditionally, so it wins over the
                            // property-block subject in either order: before that block, the block
                            // only fills an empty Subject; after it, this overwrites.
                            message.Subject = options.PreferredTextEncoding.GetString(attribute.Data).TrimEnd('\0');
                            break;
                        case 163852u: // attBody
                            message.Body = options.PreferredTextEncoding.GetString(attribute.Data).TrimEnd('\0');
                            break;
                        case 491528u: // attMessageClass
                            // The message class is always decoded as ASCII, not with
                            // PreferredTextEncoding, matching Save, which writes it as ASCII.
                            message.MessageClass = Encoding.ASCII.GetString(attribute.Data).TrimEnd('\0');
                            break;
                        case 294925u: // attPriority
                            // Data shorter than two bytes leaves Importance at its current value.
                            if (attribute.Data.Length >= 2)
                            {
                                // Worked mapping: 1 gives High, 3 gives Low, and anything else,
                                // including the 2 that Save writes for Normal, gives Normal.
                                var impVal = BitConverter.ToInt16(attribute.Data, 0);
                                message.Importance = impVal switch
                                {
                                    1 => MailApiImportance.High,
                                    3 => MailApiImportance.Low,
                                    _ => MailApiImportance.Normal
                                };
                            }
                            break;
                        case 229381u: // attDateSent
                            message.DateSent = TnefAttribute.ParseDate(attribute.Data);
                            break;
                        case 229382u: // attDateRecd
                            message.DateReceived = TnefAttribute.ParseDate(attribute.Data);
                            break;
                        case 430083u: // attMsgProps
                            // Every decoded property is kept in Properties, and selected tags also
                            // fill typed fields. Save checks Properties before adding its own
                            // defaults, so these stored values take precedence over the typed
                            // fields when the message is written again.
                            foreach (var prop in MailApiSerializer.ReadProperties(attribute.Data, options.PreferredTextEncoding))
                            {
                                message.Properties.Add(prop);
                                // Subject and body from the property block only fill fields that
                                // are still empty. Sender address and name are overwritten each
                                // time, so the last matching property wins.
                                if (prop.Tag == 3604511u && string.IsNullOrEmpty(message.Subject))
                                {
                                    message.Subject = prop.GetString() ?? string.Empty;
                                }
                                else if (prop.Tag == 268435487u && string.IsNullOrEmpty(message.Body))
                                {
                                    message.Body = prop.GetString() ?? string.Empty;
                                }
                                else if (prop.Tag == 203358239u)
                                {
                                    message.SenderEmailAddress = prop.GetString() ?? string.Empty;
                                }
                                else if (prop.Tag == 203030559u)
                                {
                                    message.SenderName = prop.GetString() ?? string.Empty;
                                }
                                else if (prop.Tag == 269680898u)
                                {
                                    // The HTML body may be stored as a string property or as
                                    // binary; binary bytes are decoded with PreferredTextEncoding.
                                    if (prop.Type == MailApiPropertyType.Unicode || prop.Type == MailApiPropertyType.String)
                                    {
                                        message.BodyHtml = prop.GetString();
                                    }
                                    else
                                    {
                                        var bytes = prop.GetBinary();
                                        if (bytes != null)
                                        {
                                            message.BodyHtml = options.PreferredTextEncoding.GetString(bytes);
                                        }
                                    }
                                }
                                else if (prop.Tag == 269025538u)
                                {
                                    // The RTF property is stored compressed. If Decompress throws,
                                    // BodyRtf keeps its previous value while the raw property
                                    // stays in Properties.
                                    var bytes = prop.GetBinary();
                                    if (bytes != null)
                                    {
                                        try
                                        {
                                            message.BodyRtf = RtfCompression.Decompress(bytes);
                                        }
                                        catch { }
                                    }
                                }
                            }
                            break;
                        case 430084u: // attRecipTable
                            // Recipients are appended, so several attRecipTable attributes add up
                            // instead of replacing each other.
                            var recipients = MailApiSerializer.ReadRecipients(attribute.Data, options.PreferredTextEncoding);
                            foreach (var rec in recipients)
                            {
                                message.Recipients.Add(rec);
                            }
                            break;
                    }
                }
                else if (attribute.Level == TnefLevel.Attachment)
                {
                    switch (attribute.Tag)
                    {
                        // The render-data attribute opens a new attachment, so whatever was
                        // gathered before it belongs to the previous one. At the first attachment
                        // nothing has been gathered yet, so finalizing does nothing.
                        case 430082u: // attAttachRenddata
                            // Finalize previous attachment if data is present
                            FinalizeCurrentAttachment(message, ref currentAttachmentProperties, ref currentAttachmentFileName, ref currentAttachmentData, ref currentAttachmentCreateTime, ref currentAttachmentModifyTime);
                            break;

                        case 98320u: // attAttachTitle
                            // The title is only the first choice for the file name;
                            // FinalizeCurrentAttachment may replace it with a name property.
                            currentAttachmentFileName = options.PreferredTextEncoding.GetString(attribute.Data).TrimEnd('\0');
                            break;

                        case 425999u: // attAttachData
                            // A later attAttachData for the same attachment replaces the earlier
                            // one rather than adding to it.
                            currentAttachmentData = attribute.Data;
                            break;

                        case 229394u: // attAttachCreateDate
                            // The create and modify dates are held per attachment and cleared when
                            // the attachment is finalized.
                            currentAttachmentCreateTime = TnefAttribute.ParseDate(attribute.Data);
                            break;

                        case 229395u: // attAttachModifyDate
                            currentAttachmentModifyTime = TnefAttribute.ParseDate(attribute.Data);
                            break;

                        case 430085u: // attAttachment
                            // Property blocks are appended, so several attAttachment attributes
                            // for one attachment are combined.
                            var attachProps = MailApiSerializer.ReadProperties(attribute.Data, options.PreferredTextEncoding);
                            currentAttachmentProperties.AddRange(attachProps);
                            break;
                    }
                }
            }

            // Finalize last attachment
            FinalizeCurrentAttachment(message, ref currentAttachmentProperties, ref currentAttachmentFileName, ref currentAttachmentData, ref currentAttachmentCreateTime, ref currentAttachmentModifyTime);

            // The attributes after the last render-data attribute were turned into the final
            // attachment just before this return.
            return message;
        }

        /// <summary>
        /// Loads a TNEF file from path
        /// </summary>
        public static TnefMessage Load(string filePath, TnefLoadOptions? options = null)
        {
            // A missing file throws FileNotFoundException with the path, rather than failing
            // inside File.OpenRead.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("TNEF file not found", filePath);
            }

            // The file is opened read-only and disposed after parsing, so the returned message
            // holds no file handle.
            using var fs = File.OpenRead(filePath);
            return Load(fs, options);
        }

        /// <summary>
        /// Loads a TNEF message from a byte array
        /// </summary>
        public static TnefMessage FromBytes(byte[] bytes, TnefLoadOptions? options = null)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            // The MemoryStream wraps the caller's array without copying it, and attachment data
            // read from it comes back as new arrays.
            using var ms = new MemoryStream(bytes);
            return Load(ms, options);
        }

        /// <summary>
        /// Serializes this TNEF message to a byte array
        /// </summary>
        public byte[] ToBytes()
        {
            // Save leaves the stream open, so ToArray can still read the buffer before the using
            // block disposes it.
            using var ms = new MemoryStream();
            Save(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Saves this TNEF message to a stream (pure C#, cross-platform)
        /// </summary>
        public void Save(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            // leaveOpen lets the caller keep using the stream after saving. Flush at the end
            // pushes out the buffered bytes before the writer is dropped.
            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);

            // Header
            writer.Write(574529400u);
            // The header is the signature followed by the two-byte key, the same layout Load
            // reads.
            writer.Write(Key);

            // Mandatory TNEF version attribute (Level 1, Tag 561158/attTnefVersion)
            TnefAttribute.CreateDword(TnefLevel.Message, 561158u, 65536u).Write(writer);

            // OEM codepage attribute attOemCodepage / Tag 430087
            var oemCodepage = new byte[8];
            // Only the first four of the eight bytes are set, to the UTF-8 code page 65001; the
            // rest stay zero.
            BitConverter.GetBytes(Encoding.UTF8.CodePage).CopyTo(oemCodepage, 0);
            new TnefAttribute(TnefLevel.Message, 430087u, oemCodepage).Write(writer);

            // Message class attMessageClass / Tag 491528
            var msgClass = string.IsNullOrEmpty(MessageClass) ? "IPM.Note" : MessageClass;
            // An empty MessageClass falls back to IPM.Note, and that same msgClass is reused for
            // the matching property in the block below.
            TnefAttribute.CreateString(TnefLevel.Message, 491528u, msgClass, Encoding.ASCII).Write(writer);

            // Message importance attPriority / Tag 294925
            var impVal = Importance switch
            {
                MailApiImportance.High => (short)1,
                MailApiImportance.Low => (short)3,
                _ => (short)2
            };
            // Worked mapping: High writes 1, Low writes 3, and everything else writes 2; Load maps
            // 1 and 3 back and reads 2 as Normal.
            TnefAttribute.CreateShort(TnefLevel.Message, 294925u, impVal).Write(writer);

            // Message subject attSubject / Tag 98308
            if (!string.IsNullOrEmpty(Subject))
            {
                // The subject and body attributes are left out when empty, but the property block
                // below still carries a subject property.
                TnefAttribute.CreateString(TnefLevel.Message, 98308u, Subject, Encoding.UTF8).Write(writer);
            }

            // Timestamps attDateSent / Tag 229381 and attDateRecd / Tag 229382
            var now = DateTime.UtcNow;
            // A missing date is written as the time of saving, so after a save and reload both
            // dates always have a value.
            TnefAttribute.CreateDate(TnefLevel.Message, 229381u, DateSent ?? now).Write(writer);
            TnefAttribute.CreateDate(TnefLevel.Message, 229382u, DateReceived ?? now).Write(writer);

            // Message plain text body attBody / Tag 163852
            if (!string.IsNullOrEmpty(Body))
            {
                // The body is written as UTF-8, so loading it correctly needs
                // PreferredTextEncoding to be UTF-8 as well.
                TnefAttribute.CreateString(TnefLevel.Message, 163852u, Body, Encoding.UTF8).Write(writer);
            }

            // Build message-level properties list
            var msgProps = new List<MailApiProperty>();
            // Existing Properties come first, and each default below is added only when its tag is
            // missing. For example, with a stored subject property of "Old" and Subject set to
            // "New", the block keeps "Old" while attSubject carries "New", and Load then picks
            // "New".
            foreach (var prop in Properties)
            {
                msgProps.Add(prop);
            }

            if (!msgProps.Any(p => p.Tag == 3604511u))
            {
                // This subject property is added even when Subject is empty.
                msgProps.Add(new MailApiProperty(3604511u, Subject));
            }
            // The body property is added only when the tag is missing and Body has text.
            if (!msgProps.Any(p => p.Tag == 268435487u) && !string.IsNullOrEmpty(Body))
            {
                msgProps.Add(new MailApiProperty(268435487u, Body));
            }
            if (!msgProps.Any(p => p.Tag == 1703967u))
            {
                msgProps.Add(new MailApiProperty(1703967u, msgClass));
            }
            if (!msgProps.Any(p => p.Tag == 1507331u))
            {
                // Importance is stored here as its enum value cast to int, unlike the 1/2/3
                // mapping used for attPriority.
                msgProps.Add(new MailApiProperty(1507331u, (int)Importance));
            }
            // The sender properties are added only when an address exists, so a sender name
            // without an address is not written.
            if (!string.IsNullOrEmpty(SenderEmailAddress))
            {
                if (!msgProps.Any(p => p.Tag == 203358239u))
                {
                    msgProps.Add(new MailApiProperty(203358239u, SenderEmailAddress));
                }
                if (!msgProps.Any(p => p.Tag == 203030559u))
                {
                    // With no SenderName, the address is written as the display name as well.
                    msgProps.Add(new MailApiProperty(203030559u, string.IsNullOrEmpty(SenderName) ? SenderEmailAddress : SenderName));
                }
            }
            // HTML is added as a string property; Load also accepts a binary one.
            if (!string.IsNullOrEmpty(BodyHtml))
            {
                if (!msgProps.Any(p => p.Tag == 269680898u))
                {
                    msgProps.Add(new MailApiProperty(269680898u, BodyHtml));
                }
            }
            // RTF text is compressed before storing. If compression throws, the property is left
            // out and the rest of the save continues.
            if (!string.IsNullOrEmpty(BodyRtf))
            {
                if (!msgProps.Any(p => p.Tag == 269025538u))
                {
                    try
                    {
                        var compressed = RtfCompression.Compress(BodyRtf, true);
                        msgProps.Add(new MailApiProperty(269025538u, compressed));
                    }
                    catch { }
                }
            }

            // The whole property list becomes one attMsgProps attribute, which Load decodes with
            // MailApiSerializer.ReadProperties.
            var msgPropsData = MailApiSerializer.WriteProperties(msgProps, Encoding.UTF8);
            new TnefAttribute(TnefLevel.Message, 430083u, msgPropsData).Write(writer);

            // Message recipients attRecipTable / Tag 430084
            if (Recipients.Count > 0)
            {
                // Recipients go through MailApiSerializer.WriteRecipients, which writes each one's
                // properties as the message properties are written. Load reads them back with
                // MailApiSerializer.ReadRecipients.
                var recipData = MailApiSerializer.WriteRecipients(Recipients, Encoding.UTF8);
                // With no recipients the table attribute is left out, and Load then leaves
                // Recipients empty.
                new TnefAttribute(TnefLevel.Message, 430084u, recipData).Write(writer);
            }

            // Attachments
            int attachIndex = 0;
            foreach (var att in Attachments)
            {
                // attAttachRenddata / Tag 430082 (file attachment, render position 0xFFFFFFFF)
                var renderData = new byte[14];
                // The 14 render-data bytes are a ushort 1 at offset 0 and uint.MaxValue at offset
                // 2, with the last eight bytes left zero.
                BitConverter.GetBytes((ushort)1).CopyTo(renderData, 0);
                // The render-data attribute is written first for each attachment because Load
                // treats it as the point where the previous attachment ends.
                BitConverter.GetBytes(uint.MaxValue).CopyTo(renderData, 2);
                new TnefAttribute(TnefLevel.Attachment, 430082u, renderData).Write(writer);

                // attAttachData / Tag 425999
                var attData = att.Data ?? Array.Empty<byte>();
                // Null data is written as an empty attribute, so Load still sees data and builds
                // an attachment.
                new TnefAttribute(TnefLevel.Attachment, 425999u, attData).Write(writer);

                // attAttachTitle / Tag 98320
                var fileName = string.IsNullOrEmpty(att.FileName) ? $"Attachment{attachIndex + 1}" : att.FileName;
                // A nameless attachment gets a one-based default name: index 0 becomes
                // "Attachment1".
                TnefAttribute.CreateString(TnefLevel.Attachment, 98320u, fileName, Encoding.UTF8).Write(writer);

                // Timestamps attAttachCreateDate / Tag 229394 and attAttachModifyDate / Tag 229395
                TnefAttribute.CreateDate(TnefLevel.Attachment, 229394u, now).Write(writer);
                // Both attachment timestamps use the same now as the message dates rather than any
                // value held by the attachment.
                TnefAttribute.CreateDate(TnefLevel.Attachment, 229395u, now).Write(writer);

                // Attachment properties attAttachment / Tag 430085
                var attProps = new List<MailApiProperty>();
                // The attachment's own properties come first and win over the defaults added
                // below.
                foreach (var prop in att.Properties.Values)
                {
                    attProps.Add(prop);
                }

                // The file name goes into two property tags; on Load, FinalizeCurrentAttachment
                // prefers the second and falls back to the first.
                if (!attProps.Any(p => p.Tag == 923009055u))
                {
                    attProps.Add(new MailApiProperty(923009055u, fileName));
                }
                if (!attProps.Any(p => p.Tag == 923205663u))
                {
                    attProps.Add(new MailApiProperty(923205663u, fileName));
                }
                // The MIME tag property is added only when MimeTag has text; otherwise Load falls
                // back to application/octet-stream.
                if (!attProps.Any(p => p.Tag == 923664415u) && !string.IsNullOrEmpty(att.MimeTag))
                {
                    attProps.Add(new MailApiProperty(923664415u, att.MimeTag));
                }
                if (!attProps.Any(p => p.Tag == 237043715u))
                {
                    // This default holds the zero-based position of the attachment in Attachments.
                    attProps.Add(new MailApiProperty(237043715u, attachIndex));
                }
                if (!attProps.Any(p => p.Tag == 923074563u))
                {
                    attProps.Add(new MailApiProperty(923074563u, 1)); // ATT_BY_VALUE
                }

                // The attachment properties are encoded like the message block and read back into
                // currentAttachmentProperties on Load.
                var attPropsData = MailApiSerializer.WriteProperties(attProps, Encoding.UTF8);
                new TnefAttribute(TnefLevel.Attachment, 430085u, attPropsData).Write(writer);

                // attachIndex counts every attachment, so default names and index values follow
                // list order.
                attachIndex++;
            }

            // Flushing pushes buffered bytes into the caller's stream, which leaveOpen keeps open.
            writer.Flush();
        }

        /// <summary>
        /// Saves this TNEF message to a file
        /// </summary>
        public void Save(string filePath)
        {
            // File.Create truncates an existing file and disposes it once Save returns.
            using var fs = File.Create(filePath);
            Save(fs);
        }

        /// <summary>
        /// Converts this TNEF message into a universal OutlookMessage object for Outlook MSG serialization
        /// </summary>
        public OutlookMessage ToOutlookMessage()
        {
            // A placeholder sender is supplied when none is available, so a round trip through this
            // method does not keep an empty sender address. The recipients come from Recipients
            // alone.
            var senderEmail = string.IsNullOrEmpty(SenderEmailAddress) ? "no-reply@example.com" : SenderEmailAddress;
            // Missing HTML or RTF becomes an empty string, and the display name falls back to the
            // address used as sender.
            var msg = new OutlookMessage(senderEmail, null, Subject, Body)
            {
                MessageClass = MessageClass,
                Importance = Importance,
                BodyHtml = BodyHtml ?? string.Empty,
                BodyRtf = BodyRtf ?? string.Empty,
                SenderName = string.IsNullOrEmpty(SenderName) ? senderEmail : SenderName
            };

            // The dates are copied only when set; otherwise OutlookMessage keeps its own values.
            if (DateSent.HasValue)
            {
                msg.ClientSubmitTime = DateSent.Value;
            }
            if (DateReceived.HasValue)
            {
                msg.DeliveryTime = DateReceived.Value;
            }

            // Recipient and attachment instances are added directly, not rebuilt from fields.
            foreach (var rec in Recipients)
            {
                msg.Recipients.Add(rec);
            }

            foreach (var att in Attachments)
            {
                msg.Attachments.Add(att);
            }

            // Properties are applied after every typed field has been set on msg.
            foreach (var prop in Properties)
            {
                msg.SetProperty(prop);
            }

            return msg;
        }

        /// <summary>
        /// Creates a TNEF message object from a universal Outlook message
        /// </summary>
        public static TnefMessage FromOutlookMessage(OutlookMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // A blank or whitespace-only class becomes IPM.Note. The other fields are copied as
            // given, so an unset sender or date passes through unchanged.
            var tnef = new TnefMessage
            {
                Subject = message.Subject,
                Body = message.Body,
                BodyHtml = message.BodyHtml,
                BodyRtf = message.BodyRtf,
                MessageClass = string.IsNullOrWhiteSpace(message.MessageClass) ? "IPM.Note" : message.MessageClass,
                Importance = message.Importance,
                SenderEmailAddress = message.SenderEmailAddress,
                SenderName = message.SenderName,
                DateSent = message.ClientSubmitTime,
                DateReceived = message.DeliveryTime
            };

            // Items are appended to this instance's lists, which start empty.
            foreach (var rec in message.Recipients)
            {
                tnef.Recipients.Add(rec);
            }

            foreach (var att in message.Attachments)
            {
                tnef.Attachments.Add(att);
            }

            // Only the property values are copied; the collection's keys are not used.
            foreach (var prop in message.Properties.Values)
            {
                tnef.Properties.Add(prop);
            }

            return tnef;
        }

        // Compatibility aliases
        public OutlookMessage ToMapiMessage() => ToOutlookMessage();
        /// <summary>
        /// Both aliases just forward, so they behave exactly like the methods they call.
        /// </summary>
        public static TnefMessage FromMapiMessage(OutlookMessage message) => FromOutlookMessage(message);

        /// <summary>
        /// Turns the gathered attachment state into a MailApiAttachment on message and then resets
        /// the caller's state. It is called at each render-data attribute and once after the
        /// attribute loop.
        /// </summary>
        private static void FinalizeCurrentAttachment(
            TnefMessage message,
            ref List<MailApiProperty> currentAttachmentProperties,
            ref string currentAttachmentFileName,
            ref byte[]? currentAttachmentData,
            ref DateTime? currentAttachmentCreateTime,
            ref DateTime? currentAttachmentModifyTime)
        {
            // An attachment is built if any one of data, a title or a property is present; with
            // none of them the call does nothing, as at the first render-data attribute.
            if (currentAttachmentData != null || !string.IsNullOrEmpty(currentAttachmentFileName) || currentAttachmentProperties.Count > 0)
            {
                // The title is only the first guess for the file name, and the property loop may
                // replace it.
                var fileName = currentAttachmentFileName;
                var mimeTag = "application/octet-stream";
                // An attachment with a name or properties but no data gets an empty array rather
                // than null.
                var data = currentAttachmentData ?? Array.Empty<byte>();

                // Name and MIME tag are chosen by scanning the properties in order, since they
                // depend on the tag values Save writes.
                foreach (var prop in currentAttachmentProperties)
                {
                    // A non-empty value for this tag replaces any title or earlier choice.
                    if (prop.Tag == 923205663u && !string.IsNullOrEmpty(prop.GetString()))
                    {
                        fileName = prop.GetString() ?? fileName;
                    }
                    else if (prop.Tag == 923009055u && string.IsNullOrEmpty(fileName))
                    {
                        // This tag only fills a name that is still empty, so it is a fallback; if
                        // it comes first, a later property of the tag above can still replace it.
                        fileName = prop.GetString() ?? fileName;
                    }
                    else if (prop.Tag == 923664415u && !string.IsNullOrEmpty(prop.GetString()))
                    {
                        // A non-empty MIME property replaces the application/octet-stream default.
                        mimeTag = prop.GetString() ?? mimeTag;
                    }
                }

                // The fallback name is numbered from the attachment count, so with two attachments
                // already added, a nameless one becomes "Attachment3".
                if (string.IsNullOrEmpty(fileName))
                {
                    // The count is taken before the new attachment is added, which makes the
                    // numbering one-based.
                    fileName = $"Attachment{message.Attachments.Count + 1}";
                }

                var attachment = new MailApiAttachment(fileName, data, mimeTag);
                // Every gathered property, including those used for name and MIME type, is set on
                // the attachment so that Save can write it back.
                foreach (var prop in currentAttachmentProperties)
                {
                    attachment.SetProperty(prop);
                }

                // Attachments are added in the order their render-data boundaries appear in the
                // stream.
                message.Attachments.Add(attachment);

                // Reset properties after finalizing
                currentAttachmentProperties.Clear();
                // The list is cleared in place and the other values are reset through ref, so the
                // caller's locals start empty for the next attachment.
                currentAttachmentFileName = string.Empty;
                currentAttachmentData = null;
                currentAttachmentCreateTime = null;
                currentAttachmentModifyTime = null;
            }
        }
    }
}
