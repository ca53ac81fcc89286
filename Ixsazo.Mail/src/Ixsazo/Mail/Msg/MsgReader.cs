/*
 * Turns a compound-file message into an OutlookMessage by walking the container's directory tree.
 * FromStream lists the root's children once and hands the top-level property stream to
 * ParseMessageProperties. It then builds a recipient from each matching recipient storage, and an
 * attachment from each matching attachment storage, that has a property stream, taking storages in
 * name order. ParseProperties does the shared decoding: it walks fixed 16-byte entries, reads
 * small values inline, and fetches strings and binaries from sibling streams named after the tag.
 * Known tags are then copied onto typed fields, and defaults stay wherever a tag is missing.
 */
using Archives;
using Ixsazo.Mail.Common;
using Ixsazo.Mail.MailApi;
using StringTables;

namespace Ixsazo.Mail.Msg;

/// <summary>
/// Reads Microsoft Outlook MSG files (Compound File Binary Format) and converts them to OutlookMessage.
///
/// MSG files are CFB containers with the following structure:
/// - __substg1.0_XXXXXXXX - Property streams (XXXXXXXX = property ID + type)
/// - __properties_version1.0 - Property storage header
/// - __attach_version1.0_#XXXXXXXX/ - Attachment sub-storages
/// - __recip_version1.0_#XXXXXXXX/ - Recipient sub-storages
/// </summary>
public static class MsgReader
{
    /// <summary>
    /// Each tag packs the property ID in its high 16 bits and the value type in its low 16 bits,
    /// which is how ParseProperties splits the key it reads from the stream.
    /// </summary>
    private const uint RecipientTypeTag = 0x0C150003;
    private const uint DisplayNameTag = 0x3001001F;
    private const uint EmailAddressTag = 0x3003001F;
    private const uint SmtpAddressTag = 0x39FE001F;
    private const uint AddressTypeTag = 0x3002001F;
    private const uint AttachDataTag = 0x37010102;
    private const uint AttachLongFilenameTag = 0x3707001F;
    private const uint AttachFilenameTag = 0x3704001F;
    private const uint AttachMimeTag = 0x370E001F;
    private const uint SubjectTag = 0x0037001F;
    private const uint BodyTag = 0x1000001F;
    private const uint HtmlTag = 0x10130102;
    private const uint RtfCompressedTag = 0x10090102;
    private const uint SenderNameTag = 0x0C1A001F;
    private const uint SenderEmailAddressTag = 0x0C1F001F;
    private const uint SenderSmtpAddressTag = 0x5D01001F;
    private const uint SentRepresentingNameTag = 0x0042001F;
    private const uint SentRepresentingEmailAddressTag = 0x0065001F;
    private const uint MessageClassTag = 0x001A001F;
    private const uint InternetMessageIdTag = 0x1035001F;
    private const uint ConversationTopicTag = 0x0070001F;
    private const uint ImportanceTag = 0x00170003;
    private const uint MessageFlagsTag = 0x0E070003;
    private const uint SensitivityTag = 0x00360003;
    private const uint PriorityTag = 0x00260003;
    /// <summary>
    /// The four time tags carry type 0x0040, so ParseProperties turns them into DateTime values
    /// before GetDateTime reads them.
    /// </summary>
    private const uint DeliveryTimeTag = 0x0E060040;
    private const uint ClientSubmitTimeTag = 0x00390040;
    private const uint CreationTimeTag = 0x30070040;
    private const uint LastModificationTimeTag = 0x30080040;

    /// <summary>
    /// Checks that the file exists first, so a bad path gives FileNotFoundException rather than a
    /// failure inside the stream constructor.
    /// </summary>
    public static OutlookMessage FromFile(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("MSG file not found", filePath);
        }

        using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The message is built fully in memory before this returns, so closing the file stream
        // afterwards loses nothing.
        return FromStream(stream);
    }

    /// <summary>
    /// Same behaviour as FromFile under another name.
    /// </summary>
    public static OutlookMessage ReadFromFile(string filePath) => FromFile(filePath);

    /// <summary>
    /// The work runs in a fixed order: message-level properties first, then recipients, then
    /// attachments, all from the single root listing.
    /// </summary>
    public static OutlookMessage FromStream(Stream stream)
    {
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        using CompoundFileReader cfb = new(stream, true);

        OutlookMessage message = new();
        // The root's children are materialized once, so every later name lookup and storage filter
        // reuses this list instead of re-enumerating.
        List<DirectoryEntry> allEntries = [.. cfb.EnumerateChildren(cfb.GetRootEntry())];

        // This name match is exact and case-sensitive, while the value-stream lookups in
        // ParseProperties ignore case.
        DirectoryEntry? propsStream = allEntries.FirstOrDefault(e => e.GetName() == StringTable.fds());
        if (propsStream != null)
        {
            byte[] propsData = cfb.ReadStream(propsStream);
            // The top-level property stream starts with a 32-byte header before its 16-byte
            // entries. A shorter stream is skipped, and the message keeps its default values.
            if (propsData.Length >= 32)
            {
                ParseMessageProperties(cfb, allEntries, propsData, 32, message);
            }
        }

        // Recipient storages (object type 1 = storage), in name order.
        foreach (DirectoryEntry entry in allEntries
            .Where(e => e.GetObjectType() == 1 && e.GetName().StartsWith(StringTable.fdt(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.GetName()))
        {
            // Only this storage's own children are passed on, so ParseProperties finds string and
            // binary values inside the recipient's storage and never among the root's streams.
            List<DirectoryEntry> storageEntries = [.. cfb.EnumerateChildren(entry)];
            DirectoryEntry? recpPropsStream = storageEntries.FirstOrDefault(e => e.GetName() == StringTable.fds());
            // A storage without a property stream adds no recipient at all.
            if (recpPropsStream != null)
            {
                byte[] recpPropsData = cfb.ReadStream(recpPropsStream);
                // Recipient and attachment property streams have an 8-byte header, unlike the 32
                // bytes at the top level.
                Dictionary<uint, MailApiProperty> recpProps = ParseProperties(cfb, storageEntries, recpPropsData, 8);

                MailApiRecipient recipient = new();
                if (recpProps.TryGetValue(RecipientTypeTag, out MailApiProperty? recTypeProp))
                {
                    recipient.RecipientType = (MailApiRecipientType)recTypeProp.GetInt32(0);
                }
                if (recpProps.TryGetValue(DisplayNameTag, out MailApiProperty? displayNameProp))
                {
                    recipient.DisplayName = displayNameProp.GetString() ?? string.Empty;
                }
                // The plain address tag wins; the SMTP tag is read only when that tag is absent,
                // not when it is present but empty.
                if (recpProps.TryGetValue(EmailAddressTag, out MailApiProperty? emailAddr))
                {
                    recipient.EmailAddress = emailAddr.GetString() ?? string.Empty;
                }
                else if (recpProps.TryGetValue(SmtpAddressTag, out MailApiProperty? smtpAddr))
                {
                    recipient.EmailAddress = smtpAddr.GetString() ?? string.Empty;
                }
                if (recpProps.TryGetValue(AddressTypeTag, out MailApiProperty? addrType))
                {
                    recipient.AddressType = addrType.GetString() ?? StringTable.exo();
                }

                // If no display name came through, or it is empty, the email address stands in,
                // which may itself be empty.
                if (string.IsNullOrEmpty(recipient.DisplayName))
                {
                    recipient.DisplayName = recipient.EmailAddress;
                }

                message.Recipients.Add(recipient);
            }
        }

        // Attachment storages, in name order.
        foreach (DirectoryEntry entry in allEntries
            .Where(e => e.GetObjectType() == 1 && e.GetName().StartsWith(StringTable.fdv(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.GetName()))
        {
            List<DirectoryEntry> storageEntries = [.. cfb.EnumerateChildren(entry)];
            DirectoryEntry? attPropsStream = storageEntries.FirstOrDefault(e => e.GetName() == StringTable.fds());
            if (attPropsStream != null)
            {
                byte[] attPropsData = cfb.ReadStream(attPropsStream);
                Dictionary<uint, MailApiProperty> attProps = ParseProperties(cfb, storageEntries, attPropsData, 8);

                // Stays empty when the storage has no data property or its value is not binary.
                byte[] attData = [];
                if (attProps.TryGetValue(AttachDataTag, out MailApiProperty? dataProp))
                {
                    attData = dataProp.GetBinary() ?? [];
                }

                string filename = string.Empty;
                // The long file name is preferred over the short one, and "attachment.bin" is used
                // when both are missing or empty.
                if (attProps.TryGetValue(AttachLongFilenameTag, out MailApiProperty? longName))
                {
                    filename = longName.GetString() ?? string.Empty;
                }
                else if (attProps.TryGetValue(AttachFilenameTag, out MailApiProperty? shortName))
                {
                    filename = shortName.GetString() ?? string.Empty;
                }
                if (string.IsNullOrEmpty(filename))
                {
                    filename = "attachment.bin";
                }

                string contentType = StringTable.exn();
                if (attProps.TryGetValue(AttachMimeTag, out MailApiProperty? mimeTag))
                {
                    contentType = mimeTag.GetString() ?? StringTable.exn();
                }

                // Defaults to the resolved file name, so an attachment always has a non-empty
                // display name.
                string displayName = filename;
                if (attProps.TryGetValue(DisplayNameTag, out MailApiProperty? disp))
                {
                    displayName = disp.GetString() ?? filename;
                }

                MailApiAttachment attachment = new(filename, attData, contentType)
                {
                    DisplayName = displayName,
                };

                message.Attachments.Add(attachment);
            }
        }

        return message;
    }

    /// <summary>
    /// Every parsed property is first stored on the message as-is, and then the known tags are
    /// mapped onto typed fields; unknown tags survive only through SetProperty.
    /// </summary>
    private static void ParseMessageProperties(CompoundFileReader cfb, List<DirectoryEntry> entries, byte[] props, int offset, OutlookMessage message)
    {
        Dictionary<uint, MailApiProperty> properties = ParseProperties(cfb, entries, props, offset);

        foreach (MailApiProperty prop in properties.Values)
        {
            message.SetProperty(prop);
        }

        if (properties.TryGetValue(SubjectTag, out MailApiProperty? subjProp))
        {
            message.Subject = subjProp.GetString() ?? string.Empty;
        }
        if (properties.TryGetValue(BodyTag, out MailApiProperty? bodyProp))
        {
            message.Body = bodyProp.GetString() ?? string.Empty;
        }
        // The HTML body comes in as a binary property and is decoded as UTF-8, with no charset
        // taken from the message.
        if (properties.TryGetValue(HtmlTag, out MailApiProperty? htmlProp))
        {
            byte[]? htmlBytes = htmlProp.GetBinary();
            if (htmlBytes != null)
            {
                message.BodyHtml = System.Text.Encoding.UTF8.GetString(htmlBytes);
            }
        }
        if (properties.TryGetValue(RtfCompressedTag, out MailApiProperty? rtfProp))
        {
            byte[]? rtfCompressed = rtfProp.GetBinary();
            if (rtfCompressed != null)
            {
                // The compressed RTF bytes are expanded by RtfCompression.Decompress before being
                // stored, so BodyRtf holds the decompressed form.
                message.BodyRtf = RtfCompression.Decompress(rtfCompressed);
            }
        }
        if (properties.TryGetValue(SenderNameTag, out MailApiProperty? senderProp))
        {
            message.SenderName = senderProp.GetString() ?? string.Empty;
        }
        if (properties.TryGetValue(SenderEmailAddressTag, out MailApiProperty? senderEmail))
        {
            message.SenderEmailAddress = senderEmail.GetString() ?? string.Empty;
        }
        // MsgWriter stores the sender's SMTP address under the recipient SMTP tag.
        if (properties.TryGetValue(SenderSmtpAddressTag, out MailApiProperty? senderSmtp)
            || properties.TryGetValue(SmtpAddressTag, out senderSmtp))
        {
            // Because of the short-circuit, the dedicated sender SMTP tag wins, and the recipient
            // SMTP tag is looked up only when it is absent.
            message.SenderSmtpAddress = senderSmtp.GetString() ?? string.Empty;
        }
        if (properties.TryGetValue(SentRepresentingNameTag, out MailApiProperty? sentRepName))
        {
            message.SentRepresentingName = sentRepName.GetString() ?? string.Empty;
        }
        if (properties.TryGetValue(SentRepresentingEmailAddressTag, out MailApiProperty? sentRepEmail))
        {
            message.SentRepresentingEmailAddress = sentRepEmail.GetString() ?? string.Empty;
        }
        if (properties.TryGetValue(MessageClassTag, out MailApiProperty? msgClass))
        {
            message.MessageClass = msgClass.GetString() ?? StringTable.exe();
        }
        if (properties.TryGetValue(InternetMessageIdTag, out MailApiProperty? msgId))
        {
            message.InternetMessageId = msgId.GetString() ?? string.Empty;
        }
        if (properties.TryGetValue(ConversationTopicTag, out MailApiProperty? convTopic))
        {
            message.ConversationTopic = convTopic.GetString() ?? string.Empty;
        }
        if (properties.TryGetValue(ImportanceTag, out MailApiProperty? importance))
        {
            // The raw 32-bit value is cast straight to the enum, so a number with no named member
            // is kept as it is.
            message.Importance = (MailApiImportance)importance.GetInt32(0);
        }
        if (properties.TryGetValue(MessageFlagsTag, out MailApiProperty? flags))
        {
            message.Flags = (MailApiMessageFlags)flags.GetInt32(0);
        }
        if (properties.TryGetValue(SensitivityTag, out MailApiProperty? sensitivity))
        {
            // Sensitivity and priority keep their raw integer values, with no enum mapping.
            message.Sensitivity = sensitivity.GetInt32(0);
        }
        if (properties.TryGetValue(PriorityTag, out MailApiProperty? priority))
        {
            message.Priority = priority.GetInt32(0);
        }
        if (properties.TryGetValue(DeliveryTimeTag, out MailApiProperty? deliveryTime))
        {
            message.DeliveryTime = deliveryTime.GetDateTime();
        }
        if (properties.TryGetValue(ClientSubmitTimeTag, out MailApiProperty? submitTime))
        {
            message.ClientSubmitTime = submitTime.GetDateTime();
        }
        if (properties.TryGetValue(CreationTimeTag, out MailApiProperty? creationTime))
        {
            message.CreationTime = creationTime.GetDateTime();
        }
        if (properties.TryGetValue(LastModificationTimeTag, out MailApiProperty? lastMod))
        {
            message.LastModificationTime = lastMod.GetDateTime();
        }
    }

    /// <summary>
    /// Builds the name of the stream holding a variable-length property value:
    /// the property ID and type as hex, e.g. "__substg1.0_0037001F".
    /// </summary>
    private static string ToStreamHex(uint propId, ushort propType)
        => $"__substg1.0_{propId:X4}{propType:X4}";

    /// <summary>
    /// Walks the fixed 16-byte entries that follow the header and returns them keyed by full tag.
    /// Strings and binaries are looked up in the given entries by stream name, and the remaining
    /// types are decoded from the entry's 8-byte value field.
    /// </summary>
    private static Dictionary<uint, MailApiProperty> ParseProperties(CompoundFileReader cfb, List<DirectoryEntry> entries, byte[] props, int offset)
    {
        Dictionary<uint, MailApiProperty> properties = [];

        // Any trailing partial entry is ignored. Example: an 85-byte stream with offset 32 gives
        // (85 - 32) / 16 = 3 entries. A stream shorter than its header gives a count of zero or
        // less, so the loop yields no properties.
        int propCount = (props.Length - offset) / 16;
        for (int i = 0; i < propCount; i++)
        {
            int propOffset = offset + (i * 16);
            // Bytes 0 to 3 of an entry hold the tag; the value field starts at byte 8.
            uint key = BitConverter.ToUInt32(props, propOffset);
            ushort propType = (ushort)(key & 0xFFFF);

            // 0x001F marks a UTF-16 string and 0x001E an 8-bit string; both live in separate
            // streams rather than in the entry.
            if (propType == 0x001F || propType == 0x001E)
            {
                // Example: key 0x0037001F gives ID 0x0037 and type 0x001F, so the stream looked up
                // is "__substg1.0_0037001F".
                string streamName = ToStreamHex(key >> 16, propType);
                DirectoryEntry? propEntry = entries
                    .FirstOrDefault(e => string.Equals(e.GetName(), streamName, StringComparison.OrdinalIgnoreCase));
                // If the named stream is missing, the property is left out rather than added with
                // an empty value.
                if (propEntry != null)
                {
                    byte[] data = cfb.ReadStream(propEntry);
                    // Strip trailing UTF-16 NUL (0x0000) or single 8-bit NUL.
                    int len = data.Length;
                    // Unicode values lose a two-byte terminator, while 8-bit values (read as UTF-8,
                    // as MsgWriter writes them) lose a single zero byte.
                    if (propType == 0x001F && len >= 2 && data[len - 1] == 0 && data[len - 2] == 0) len -= 2;
                    else if (propType == 0x001E && len >= 1 && data[len - 1] == 0) len -= 1;
                    // Math.Max guards the length, although the stripping above never makes it
                    // negative.
                    string value = propType == 0x001F
                        ? System.Text.Encoding.Unicode.GetString(data, 0, Math.Max(0, len))
                        : System.Text.Encoding.UTF8.GetString(data, 0, Math.Max(0, len));
                    // The indexer is used, so a tag that appears twice keeps its last entry.
                    properties[key] = new MailApiProperty(key, value);
                }
            }
            else if (propType == 0x0102)
            {
                string streamName = ToStreamHex(key >> 16, propType);
                DirectoryEntry? propEntry = entries
                    .FirstOrDefault(e => string.Equals(e.GetName(), streamName, StringComparison.OrdinalIgnoreCase));
                if (propEntry != null)
                {
                    byte[] data = cfb.ReadStream(propEntry);
                    properties[key] = new MailApiProperty(key, data);
                }
            }
            else
            {
                byte[] valueBytes = new byte[8];
                // Small values sit in the 8 bytes at entry offset 8, whatever their real width;
                // narrower types read only the leading bytes.
                Array.Copy(props, propOffset + 8, valueBytes, 0, 8);

                switch (propType)
                {
                    case 0x0002: // 16-bit integer
                        // The 16-bit value is widened to int, so callers read it as a 32-bit
                        // integer.
                        properties[key] = new MailApiProperty(key, (int)BitConverter.ToInt16(valueBytes, 0));
                        break;
                    case 0x0003: // 32-bit integer
                        properties[key] = new MailApiProperty(key, BitConverter.ToInt32(valueBytes, 0));
                        break;
                    case 0x0014: // 64-bit integer
                        properties[key] = new MailApiProperty(key, BitConverter.ToInt64(valueBytes, 0));
                        break;
                    case 0x0005: // double
                        properties[key] = new MailApiProperty(key, BitConverter.ToDouble(valueBytes, 0));
                        break;
                    case 0x000B: // boolean
                        // Any nonzero value in the low four bytes counts as true.
                        properties[key] = new MailApiProperty(key, BitConverter.ToUInt32(valueBytes, 0) != 0);
                        break;
                    case 0x0040: // FILETIME
                        long filetimeMsg = BitConverter.ToInt64(valueBytes, 0);
                        // A zero or negative FILETIME is replaced by the current UTC time instead
                        // of its epoch date.
                        DateTime dtMsg = filetimeMsg > 0 ? DateTime.FromFileTimeUtc(filetimeMsg) : DateTime.UtcNow;
                        properties[key] = new MailApiProperty(key, dtMsg);
                        break;
                    default:
                        // Any other type is kept as the first four bytes of the value field, read
                        // as a 32-bit integer.
                        properties[key] = new MailApiProperty(key, BitConverter.ToInt32(valueBytes, 0));
                        break;
                }
            }
        }

        return properties;
    }
}
