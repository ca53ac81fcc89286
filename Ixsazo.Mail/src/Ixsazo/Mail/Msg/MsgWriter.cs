/*
 * Writes an OutlookMessage as an Outlook .msg file: a compound file whose root holds one
 * properties stream plus one sub-storage per recipient and per attachment. Each property either
 * goes into a 16-byte header entry that holds its value inline (integers, booleans, times,
 * doubles, 64-bit values) or gets its own __substg1.0_ stream, and then its header entry keeps
 * only the byte length. Save first collects fixed and variable properties in lists, with typed
 * fields winning over same-tag entries in Properties. It then builds the top header, then the
 * recipient and attachment storages, and finally serializes the CompoundFileWriter to the stream.
 */
using Ixsazo.Mail.MailApi;
using Archives;
using Ixsazo.Mail.Mime;

namespace Ixsazo.Mail.Msg;

/// <summary>
/// .msg (Microsoft Outlook)
/// </summary>
public static class MsgWriter
{
    /// <summary>
    /// MAPI property tags: the high 16 bits are the property id and the low 16 bits its type, which
    /// Save reads by masking with 0xFFFF (0x0003 integer, 0x000B boolean, 0x0040 time, 0x001F
    /// Unicode string, 0x0102 binary).
    /// </summary>
    private const uint PR_IMPORTANCE = 0x00170003;
    private const uint PR_PRIORITY = 0x00260003;
    private const uint PR_MESSAGE_FLAGS = 0x0E070003;
    private const uint PR_HASATTACH = 0x0E1B000B;
    private const uint PR_SENSITIVITY = 0x00360003;
    private const uint PR_CLIENT_SUBMIT_TIME = 0x00390040;
    private const uint PR_MESSAGE_DELIVERY_TIME = 0x0E060040;
    private const uint PR_CREATION_TIME = 0x30070040;
    private const uint PR_LAST_MODIFICATION_TIME = 0x30080040;
    private const uint PR_SUBJECT_W = 0x0037001F;
    private const uint PR_BODY_W = 0x1000001F;
    private const uint PR_SENDER_NAME_W = 0x0C1A001F;
    private const uint PR_SENDER_EMAIL_ADDRESS_W = 0x0C1F001F;
    private const uint PR_SMTP_ADDRESS_W = 0x39FE001F;
    private const uint PR_SENT_REPRESENTING_NAME_W = 0x0042001F;
    private const uint PR_SENT_REPRESENTING_EMAIL_ADDRESS_W = 0x0065001F;
    private const uint PR_MESSAGE_CLASS_W = 0x001A001F;
    private const uint PR_INTERNET_MESSAGE_ID_W = 0x1035001F;
    private const uint PR_CONVERSATION_TOPIC_W = 0x0070001F;
    private const uint PR_DISPLAY_TO_W = 0x0E04001F;
    private const uint PR_DISPLAY_CC_W = 0x0E03001F;
    private const uint PR_DISPLAY_BCC_W = 0x0E02001F;
    private const uint PR_HTML = 0x10130102;
    private const uint PR_RTF_COMPRESSED = 0x10090102;
    private const uint PR_RECIPIENT_TYPE = 0x0C150003;
    private const uint PR_ROWID = 0x30000003;
    private const uint PR_DISPLAY_NAME_W = 0x3001001F;
    private const uint PR_EMAIL_ADDRESS_W = 0x3003001F;
    private const uint PR_ADDRTYPE_W = 0x3002001F;
    private const uint PR_ATTACH_METHOD = 0x37050003;
    private const uint PR_ATTACH_NUM = 0x0E210003;
    private const uint PR_ATTACH_SIZE = 0x0E200003;
    private const uint PR_ATTACH_DATA_BIN = 0x37010102;
    private const uint PR_ATTACH_LONG_FILENAME_W = 0x3707001F;
    private const uint PR_ATTACH_FILENAME_W = 0x3704001F;
    private const uint PR_ATTACH_MIME_TAG_W = 0x370E001F;
    private const uint PR_ATTACH_EXTENSION_W = 0x3703001F;

    /// <summary>
    /// Creates or truncates the file and hands the open stream to the stream overload; the file is
    /// closed when that call returns or throws.
    /// </summary>
    public static void Save(OutlookMessage message, string filePath)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("filePath is required", nameof(filePath));

        using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        Save(message, fs);
    }

    /// <summary>
    /// Alias of the path overload, with the same argument checks.
    /// </summary>
    public static void WriteToFile(OutlookMessage message, string filePath)
    {
        Save(message, filePath);
    }

    /// <summary>
    /// Everything is assembled in the CompoundFileWriter first; the stream is not touched until the
    /// final storage.Save call.
    /// </summary>
    public static void Save(OutlookMessage message, Stream stream)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));
        if (stream == null) throw new ArgumentNullException(nameof(stream));

        var storage = new CompoundFileWriter();

        // Entries of (tag, flags, value bytes) that become inline header entries, in the order
        // they are added.
        var fixedPropList = new List<(uint tag, uint flags, byte[] valueBytes)>();

        // === Fixed Props ===
        AddFixedProp(fixedPropList, PR_IMPORTANCE, (int)message.Importance);
        AddFixedProp(fixedPropList, PR_PRIORITY, message.Priority);
        AddFixedProp(fixedPropList, PR_MESSAGE_FLAGS, (int)message.Flags);
        // Written only when there are attachments; otherwise the property is absent rather than
        // stored as 0.
        if (message.Attachments.Count > 0) AddFixedProp(fixedPropList, PR_HASATTACH, 1);
        AddFixedProp(fixedPropList, PR_SENSITIVITY, message.Sensitivity);

        // Each time is optional, and a null one leaves its property out entirely.
        if (message.ClientSubmitTime.HasValue) AddFixedProp(fixedPropList, PR_CLIENT_SUBMIT_TIME, message.ClientSubmitTime.Value);
        if (message.DeliveryTime.HasValue) AddFixedProp(fixedPropList, PR_MESSAGE_DELIVERY_TIME, message.DeliveryTime.Value);
        if (message.CreationTime.HasValue) AddFixedProp(fixedPropList, PR_CREATION_TIME, message.CreationTime.Value);
        if (message.LastModificationTime.HasValue) AddFixedProp(fixedPropList, PR_LAST_MODIFICATION_TIME, message.LastModificationTime.Value);

        // 32-bit, 16-bit, 64-bit, boolean, double and time custom properties go into the fixed list.
        // A tag already written from a typed field above wins, and the custom value is dropped.
        foreach (var prop in message.Properties.Values)
        {
            // The low 16 bits select the type; custom types handled by neither this loop nor the
            // string/binary loop below are not written at all.
            ushort typeTag = (ushort)(prop.Tag & 0xFFFF);
            // Checked before the type test, so no custom entry can repeat a tag already in the
            // fixed list.
            if (fixedPropList.Any(x => x.tag == prop.Tag)) continue;
            if (typeTag == 0x0003 || typeTag == 0x0002 || typeTag == 0x000B)
            {
                // Each is stored as 4 bytes; a boolean as 1 or 0.
                int value = typeTag == 0x000B ? (prop.GetBoolean() ? 1 : 0) : prop.GetInt32(0);
                AddFixedProp(fixedPropList, prop.Tag, value);
            }
            else if (typeTag == 0x0040 && prop.GetDateTime() is DateTime time)
            {
                // Reached only when GetDateTime produced a value; a time property without one is
                // not written.
                AddFixedProp(fixedPropList, prop.Tag, time);
            }
            else if (typeTag == 0x0005)
            {
                // A double's 8 bytes fill the whole value slot, so it is added directly instead of
                // through the int overload.
                fixedPropList.Add((prop.Tag, 0x00000006u, BitConverter.GetBytes(prop.GetDouble())));
            }
            else if (typeTag == 0x0014)
            {
                // The 64-bit integer likewise fills all 8 bytes of the slot.
                fixedPropList.Add((prop.Tag, 0x00000006u, BitConverter.GetBytes(prop.GetInt64())));
            }
        }

        // Entries of (tag, data) for properties kept in their own streams; the header records
        // data.Length, which includes any terminator.
        var varPropList = new List<(uint tag, byte[] data)>();

        // === Var Props (Strings) ===
        AddVarProp(storage, string.Empty, varPropList, PR_SUBJECT_W, message.Subject);
        // Each call writes a root-level __substg1.0_ stream at once and records its length; null
        // or empty values are skipped inside AddVarProp.
        AddVarProp(storage, string.Empty, varPropList, PR_BODY_W, message.Body);
        AddVarProp(storage, string.Empty, varPropList, PR_SENDER_NAME_W, message.SenderName);
        AddVarProp(storage, string.Empty, varPropList, PR_SENDER_EMAIL_ADDRESS_W, message.SenderEmailAddress);
        AddVarProp(storage, string.Empty, varPropList, PR_SMTP_ADDRESS_W, message.SenderSmtpAddress);
        AddVarProp(storage, string.Empty, varPropList, PR_SENT_REPRESENTING_NAME_W, message.SentRepresentingName);
        AddVarProp(storage, string.Empty, varPropList, PR_SENT_REPRESENTING_EMAIL_ADDRESS_W, message.SentRepresentingEmailAddress);
        AddVarProp(storage, string.Empty, varPropList, PR_MESSAGE_CLASS_W, message.MessageClass);
        AddVarProp(storage, string.Empty, varPropList, PR_INTERNET_MESSAGE_ID_W, message.InternetMessageId);
        AddVarProp(storage, string.Empty, varPropList, PR_CONVERSATION_TOPIC_W, message.ConversationTopic);

        // IsNullOrWhiteSpace also drops whitespace-only display lists, which AddVarProp on its own
        // would still write.
        if (!string.IsNullOrWhiteSpace(message.DisplayTo)) AddVarProp(storage, string.Empty, varPropList, PR_DISPLAY_TO_W, message.DisplayTo);
        if (!string.IsNullOrWhiteSpace(message.DisplayCc)) AddVarProp(storage, string.Empty, varPropList, PR_DISPLAY_CC_W, message.DisplayCc);
        if (!string.IsNullOrWhiteSpace(message.DisplayBcc)) AddVarProp(storage, string.Empty, varPropList, PR_DISPLAY_BCC_W, message.DisplayBcc);

        if (!string.IsNullOrEmpty(message.BodyHtml))
        {
            // HTML goes in as binary UTF-8 with no terminator, through the byte[] overload.
            byte[] htmlBytes = System.Text.Encoding.UTF8.GetBytes(message.BodyHtml);
            AddVarProp(storage, string.Empty, varPropList, PR_HTML, htmlBytes);
        }

        if (!string.IsNullOrEmpty(message.BodyRtf))
        {
            // MSG RTF is typically LZFu compressed
            byte[] rtfBytes = RtfCompression.Compress(message.BodyRtf, true);
            // The compressed output is stored unchanged as a binary property.
            AddVarProp(storage, string.Empty, varPropList, PR_RTF_COMPRESSED, rtfBytes);
        }

        // Additional custom string/binary properties from Properties collection
        foreach (var prop in message.Properties.Values)
        {
            ushort typeTag = (ushort)(prop.Tag & 0xFFFF);
            // Unicode strings are written as UTF-16, 8-bit strings as UTF-8 with a one-byte
            // terminator, the way MsgReader reads them back.
            if (typeTag == 0x001F || typeTag == 0x001E) // String
            {
                // A tag already written from a typed field, such as PR_SUBJECT_W, keeps that value
                // and the custom one is ignored.
                if (!varPropList.Any(x => x.tag == prop.Tag))
                {
                    string? strVal = prop.GetString();
                    // For example, an 8-bit "abc" becomes the 4 bytes 61 62 63 00, while a Unicode
                    // "abc" becomes 8 bytes through the string overload.
                    if (!string.IsNullOrEmpty(strVal) && typeTag == 0x001E)
                        AddVarProp(storage, string.Empty, varPropList, prop.Tag, System.Text.Encoding.UTF8.GetBytes(strVal + "\0"));
                    else if (!string.IsNullOrEmpty(strVal))
                        AddVarProp(storage, string.Empty, varPropList, prop.Tag, strVal);
                }
            }
            else if (typeTag == 0x0102) // Binary
            {
                if (!varPropList.Any(x => x.tag == prop.Tag))
                {
                    // Null and empty binary values are both skipped.
                    byte[] val = prop.GetBinary() ?? Array.Empty<byte>();
                    if (val.Length > 0)
                        AddVarProp(storage, string.Empty, varPropList, prop.Tag, val);
                }
            }
        }

        // A 32-byte prefix followed by 16 bytes per entry; e.g. 5 fixed and 7 variable properties
        // give 32 + 12 * 16 = 224 bytes.
        byte[] topHeader = new byte[32 + ((fixedPropList.Count + varPropList.Count) * 16)];
        // Offsets 8 and 16 both receive the recipient count, 12 and 20 the attachment count; bytes
        // 0 to 7 and 24 to 31 stay zero.
        BitConverter.GetBytes((uint)message.Recipients.Count).CopyTo(topHeader, 8);
        BitConverter.GetBytes((uint)message.Attachments.Count).CopyTo(topHeader, 12);
        BitConverter.GetBytes((uint)message.Recipients.Count).CopyTo(topHeader, 16);
        BitConverter.GetBytes((uint)message.Attachments.Count).CopyTo(topHeader, 20);

        // Fixed entries are written first, then variable ones, each group in the order it was
        // collected.
        int currentOffset = 32;
        foreach (var fixedProp in fixedPropList)
        {
            BitConverter.GetBytes(fixedProp.tag).CopyTo(topHeader, currentOffset);
            BitConverter.GetBytes(fixedProp.flags).CopyTo(topHeader, currentOffset + 4);
            // Only the first 8 value bytes are copied, so every valueBytes array must be at least
            // 8 long.
            Array.Copy(fixedProp.valueBytes, 0, topHeader, currentOffset + 8, 8);
            currentOffset += 16;
        }

        foreach (var varProp in varPropList)
        {
            BitConverter.GetBytes(varProp.tag).CopyTo(topHeader, currentOffset);
            BitConverter.GetBytes(0x00000006u).CopyTo(topHeader, currentOffset + 4);
            // For a variable property the value slot holds its stream length, with the upper 4
            // bytes left zero.
            BitConverter.GetBytes((uint)varProp.data.Length).CopyTo(topHeader, currentOffset + 8);
            currentOffset += 16;
        }

        storage.AddStream("__properties_version1.0", topHeader);

        for (int i = 0; i < message.Recipients.Count; i++)
        {
            var r = message.Recipients[i];
            // The index is formatted as 8 uppercase hex digits, so the eleventh recipient (i = 10)
            // is stored as __recip_version1.0_#0000000A.
            string rName = $"__recip_version1.0_#{i:X8}";
            storage.AddStorage(rName);

            var rFixed = new List<(uint tag, uint flags, byte[] valueBytes)>();
            AddFixedProp(rFixed, PR_RECIPIENT_TYPE, (int)r.RecipientType);
            // The row id is simply the recipient's position in message.Recipients.
            AddFixedProp(rFixed, PR_ROWID, i);

            var rVar = new List<(uint tag, byte[] data)>();
            AddVarProp(storage, rName, rVar, PR_DISPLAY_NAME_W, r.DisplayName);
            AddVarProp(storage, rName, rVar, PR_EMAIL_ADDRESS_W, r.EmailAddress);
            AddVarProp(storage, rName, rVar, PR_ADDRTYPE_W, r.AddressType);
            // The same EmailAddress is written under both PR_EMAIL_ADDRESS_W and
            // PR_SMTP_ADDRESS_W, whatever AddressType holds.
            AddVarProp(storage, rName, rVar, PR_SMTP_ADDRESS_W, r.EmailAddress);

            // Sub-storage headers use the 8-byte prefix from CreateMapiHeader rather than the
            // 32-byte one, and carry no counts.
            byte[] rHeader = CreateMapiHeader(rFixed, rVar);
            storage.AddStream(rName + "/__properties_version1.0", rHeader);
        }

        for (int i = 0; i < message.Attachments.Count; i++)
        {
            var att = message.Attachments[i];
            string aName = $"__attach_version1.0_#{i:X8}";
            storage.AddStorage(aName);

            var aFixed = new List<(uint tag, uint flags, byte[] valueBytes)>();
            // Every attachment is written with method value 1 and its bytes in PR_ATTACH_DATA_BIN.
            AddFixedProp(aFixed, PR_ATTACH_METHOD, 1);
            AddFixedProp(aFixed, PR_ATTACH_NUM, i);
            // Empty data still gets a size entry of 0 but no data stream, since AddVarProp skips
            // empty arrays.
            AddFixedProp(aFixed, PR_ATTACH_SIZE, att.Data.Length);

            var aVar = new List<(uint tag, byte[] data)>();
            // Falls back from FileName to DisplayName to "attachment.bin"; e.g. no FileName and
            // DisplayName "Report.pdf" gives file name "Report.pdf", display name "Report.pdf" and
            // extension ".pdf".
            string fileName = !string.IsNullOrWhiteSpace(att.FileName) ? att.FileName :
                              (!string.IsNullOrWhiteSpace(att.DisplayName) ? att.DisplayName : "attachment.bin");
            string displayName = !string.IsNullOrWhiteSpace(att.DisplayName) ? att.DisplayName : fileName;
            // Path.GetExtension includes the dot and returns empty for a name without one, in
            // which case no extension property is written.
            string attachExtension = !string.IsNullOrWhiteSpace(att.Extension) ? att.Extension : Path.GetExtension(fileName);

            AddVarProp(storage, aName, aVar, PR_ATTACH_DATA_BIN, att.Data);
            AddVarProp(storage, aName, aVar, PR_ATTACH_LONG_FILENAME_W, fileName);
            // The same name serves as both the long and the short file name.
            AddVarProp(storage, aName, aVar, PR_ATTACH_FILENAME_W, fileName);
            AddVarProp(storage, aName, aVar, PR_ATTACH_MIME_TAG_W, att.MimeTag);
            AddVarProp(storage, aName, aVar, PR_ATTACH_EXTENSION_W, attachExtension);
            AddVarProp(storage, aName, aVar, PR_DISPLAY_NAME_W, displayName);

            byte[] aHeader = CreateMapiHeader(aFixed, aVar);
            storage.AddStream(aName + "/__properties_version1.0", aHeader);
        }

        storage.Save(stream);
    }

    /// <summary>
    /// Like the top header but with an 8-byte zero prefix: fixed entries first, then variable
    /// entries whose slot holds the stream length.
    /// </summary>
    private static byte[] CreateMapiHeader(List<(uint tag, uint flags, byte[] valueBytes)> fixedProps, List<(uint tag, byte[] data)> varProps)
    {
        byte[] header = new byte[8 + ((fixedProps.Count + varProps.Count) * 16)];
        int offset = 8;
        foreach (var p in fixedProps)
        {
            BitConverter.GetBytes(p.tag).CopyTo(header, offset);
            BitConverter.GetBytes(p.flags).CopyTo(header, offset + 4);
            Array.Copy(p.valueBytes, 0, header, offset + 8, 8);
            offset += 16;
        }
        foreach (var p in varProps)
        {
            BitConverter.GetBytes(p.tag).CopyTo(header, offset);
            BitConverter.GetBytes(0x00000006u).CopyTo(header, offset + 4);
            BitConverter.GetBytes((uint)p.data.Length).CopyTo(header, offset + 8);
            offset += 16;
        }
        return header;
    }

    /// <summary>
    /// Stores the int in the low 4 bytes of an 8-byte slot with the rest zero, so on a
    /// little-endian machine -1 becomes FF FF FF FF 00 00 00 00 rather than being sign-extended.
    /// </summary>
    private static void AddFixedProp(List<(uint tag, uint flags, byte[] valueBytes)> list, uint tag, int value)
    {
        byte[] valBytes = new byte[8];
        BitConverter.GetBytes(value).CopyTo(valBytes, 0);
        list.Add((tag, 0x00000006u, valBytes));
    }

    private static void AddFixedProp(List<(uint tag, uint flags, byte[] valueBytes)> list, uint tag, DateTime value)
    {
        byte[] valBytes = new byte[8];
        // ToFileTimeUtc yields the 64-bit FILETIME count, which fills all 8 bytes of the slot.
        BitConverter.GetBytes(value.ToFileTimeUtc()).CopyTo(valBytes, 0);
        list.Add((tag, 0x00000006u, valBytes));
    }

    /// <summary>
    /// Encodes as UTF-16LE plus a two-byte zero terminator, so "Hi" is stored as 6 bytes and its
    /// header entry reads 6.
    /// </summary>
    private static void AddVarProp(CompoundFileWriter storage, string streamPath, List<(uint tag, byte[] data)> varProps, uint tag, string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        byte[] strBytes = System.Text.Encoding.Unicode.GetBytes(value);
        byte[] data = new byte[strBytes.Length + 2]; // Append null terminator
        Array.Copy(strBytes, data, strBytes.Length);

        // The tag becomes 8 uppercase hex digits, e.g. PR_SUBJECT_W gives __substg1.0_0037001F; a
        // non-empty streamPath puts the stream inside that sub-storage.
        string baseStream = $"__substg1.0_{tag:X8}";
        string streamName = string.IsNullOrEmpty(streamPath) ? baseStream : streamPath + "/" + baseStream;

        // The stream is added to storage right away, before the header entry that describes it is
        // written.
        storage.AddStream(streamName, data);
        varProps.Add((tag, data));
    }

    /// <summary>
    /// Stores the bytes exactly as given with no terminator; callers that need one, like the 8-bit
    /// string case, append it themselves.
    /// </summary>
    private static void AddVarProp(CompoundFileWriter storage, string streamPath, List<(uint tag, byte[] data)> varProps, uint tag, byte[]? value)
    {
        if (value == null || value.Length == 0) return;
        string baseStream = $"__substg1.0_{tag:X8}";
        string streamName = string.IsNullOrEmpty(streamPath) ? baseStream : streamPath + "/" + baseStream;

        storage.AddStream(streamName, value);
        varProps.Add((tag, value));
    }
}
