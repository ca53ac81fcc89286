/*
 * Converts mail API property lists and recipient lists between in-memory objects and a
 * little-endian binary layout. The layout is a 32-bit count followed by entries, each a 16-bit
 * type code, a 16-bit id, an extra named-property block for ids of 0x8000 and above, and then a
 * value. ReadProperties and ReadRecipients walk that layout with a BinaryReader and pass each
 * value to ReadProperty, which chooses a layout from the type code. WriteProperties and
 * WriteRecipients mirror this through WriteProperty. Variable-length values are stored as a value
 * count, a byte length and the bytes, then zero padding to a multiple of four, which SkipPadding
 * and WritePadding compute the same way.
 */
using Ixsazo.Mail.Common;
using System.Text.Json.Serialization;
using System.Text;
using System.Runtime.CompilerServices;

using System.IO;
using System.Collections.Generic;
using Ixsazo.Mail.MailApi;
using System;
using System.Buffers.Binary;
using StringTables;

namespace Archives
{
    internal static class MailApiSerializer
    {
        /// <summary>
        /// 跳过4字节对齐的填充
        /// </summary>
        private static void SkipPadding(BinaryReader reader, int valueLength)
        {
            long currentEnd = valueLength;
            // The pad is measured from the value length alone, so the value is expected to start
            // on a 4-byte boundary: length 5 gives (4 - 1) % 4 = 3 bytes, and length 8 gives (4 -
            // 0) % 4 = 0.
            long pad = (4 - currentEnd % 4) % 4;
            // Padding is skipped only if it fits in the remaining data, so a last value whose
            // padding is absent still reads without error.
            if (pad > 0 && reader.BaseStream.Position + pad <= reader.BaseStream.Length)
            {
                reader.ReadBytes((int)pad);
            }
        }

        /// <summary>
        /// 读取指定长度的字节块，长度必须在剩余数据范围内
        /// </summary>
        private static byte[] ReadBlock(BinaryReader reader, int length)
        {
            var stream = reader.BaseStream;
            // A negative length, or one longer than what remains, throws EndOfStreamException
            // before reading, so an invalid length fails instead of returning the shorter array
            // ReadBytes gives at end of data.
            if (length < 0 || length > stream.Length - stream.Position)
                throw new EndOfStreamException();
            return reader.ReadBytes(length);
        }

        /// <summary>
        /// 写入对齐填充
        /// </summary>
        private static void WritePadding(BinaryWriter writer, int valueLength)
        {
            long currentEnd = valueLength;
            // Same rule as SkipPadding, so the padding written matches what the reader skips: a
            // 6-byte value gets 2 zero bytes.
            long pad = (4 - currentEnd % 4) % 4;
            for (int i = 0; i < pad; i++)
            {
                writer.Write((byte)0);
            }
        }

        /// <summary>
        /// 从二进制数据解析MAPI属性
        /// </summary>
        public static List<MailApiProperty> ReadProperties(byte[] data, Encoding encoding = null)
        {
            List<MailApiProperty> properties = new List<MailApiProperty>();

            // Fewer than four bytes cannot hold the count, so null or short input yields an empty
            // list instead of an exception.
            if (data == null || data.Length < 4)
                return properties;

            // The encoding only affects 8-bit strings (type code 30); UTF-16 strings and property
            // names use Encoding.Unicode regardless.
            encoding ??= Encoding.UTF8;

            using (var stream = new MemoryStream(data))
            using (var reader = new BinaryReader(stream))
            {
                // 读取属性数量 (4 bytes)
                int propertyCount = reader.ReadInt32();

                // The count comes from the data, so the loop also stops when the data runs out,
                // and a negative count reads nothing; a fixed-width read that runs past the end
                // still throws EndOfStreamException.
                for (int i = 0; i < propertyCount; i++)
                {
                    if (stream.Position >= stream.Length)
                        break;

                    // 读取属性标签 (解析为Type和ID)
                    ushort type = reader.ReadUInt16();
                    ushort id = reader.ReadUInt16();
                    // Type is stored before id, so the tag puts id in the high half: type 0x001F
                    // with id 0x3001 gives 0x3001001F.
                    uint tag = (uint)(id << 16 | type);

                    // 命名属性：跳过属性集 GUID 和名称/ID
                    if (id >= 0x8000)
                    {
                        // Ids from 0x8000 up carry a 16-byte property set and a kind word before
                        // the value; kind 0 is followed by a 32-bit numeric id, any other kind by
                        // a length-prefixed UTF-16 name plus padding. Consuming these bytes puts
                        // the position at the value.
                        var propertySet = new Guid(reader.ReadBytes(16));
                        if (reader.ReadUInt32() == 0)
                        {
                            reader.ReadUInt32();
                        }
                        else
                        {
                            int nameLength = reader.ReadInt32();
                            var nameBytes = ReadBlock(reader, nameLength);
                            string name = Encoding.Unicode.GetString(nameBytes).TrimEnd('\0');
                            SkipPadding(reader, nameLength);
                        }
                    }

                    // 读取属性值
                    var property = ReadProperty(reader, tag, type, encoding);
                    // ReadProperty returns null at end of data or for an unknown type it cannot
                    // read as a block, and such entries are left out, so the list can be shorter
                    // than the stored count.
                    if (property != null)
                    {
                        properties.Add(property);
                    }
                }

                return properties;
            }
        }

        /// <summary>
        /// Reads one value, starting just after the tag and any named-property block, in the layout
        /// chosen by the raw type code; it returns null only when no data remains or the default
        /// case finds no readable block.
        /// </summary>
        private static MailApiProperty ReadProperty(BinaryReader reader, uint tag, ushort type, Encoding encoding)
        {
            var stream = reader.BaseStream;
            if (stream.Position >= stream.Length)
                return null;

            switch (type)
            {
                case 2: // Short
                    // A 16-bit value fills a 4-byte slot, so two padding bytes follow it; Boolean
                    // uses the same slot.
                    var shortValue = reader.ReadInt16();
                    SkipPadding(reader, 2);
                    return new MailApiProperty(tag, shortValue);

                case 3: // Long
                    var intValue = reader.ReadInt32();
                    return new MailApiProperty(tag, intValue);

                case 4: // Float
                    var floatValue = reader.ReadSingle();
                    return new MailApiProperty(tag, floatValue);

                case 5: // Double
                case 7: // AppTime
                    var doubleValue = reader.ReadDouble();
                    return new MailApiProperty(tag, doubleValue);

                case 6: // Currency
                case 20: // Int64
                    var longValue = reader.ReadInt64();
                    return new MailApiProperty(tag, longValue);

                case 11: // Boolean
                    var boolValue = reader.ReadInt16();
                    SkipPadding(reader, 2);
                    return new MailApiProperty(tag, boolValue != 0);

                case 64: // SysTime
                    var sysTime = reader.ReadInt64();
                    // Zero or negative FILETIME values, and values FromFileTimeUtc rejects, leave
                    // the current UTC time as the result instead of failing.
                    DateTime dateTime = DateTime.UtcNow;
                    try
                    {
                        if (sysTime > 0)
                        {
                            dateTime = DateTime.FromFileTimeUtc(sysTime);
                        }
                    }
                    catch { }
                    return new MailApiProperty(tag, dateTime);

                case 72: // Guid
                    // The Guid byte-array constructor takes the same byte order that
                    // Guid.ToByteArray produces in the writer; fewer than 16 bytes at end of data
                    // make the constructor throw.
                    var guidBytes = reader.ReadBytes(16);
                    var guid = new Guid(guidBytes);
                    return new MailApiProperty(tag, guid);

                case 30: // String (ANSI)
                    // Variable-length values begin with a value count that is read and not used,
                    // then a byte length, the bytes and padding.
                    reader.ReadInt32(); // 值数量
                    int len30 = reader.ReadInt32();
                    var strBytes30 = ReadBlock(reader, len30);
                    SkipPadding(reader, len30);
                    // Trimming trailing NULs removes the one-byte terminator the writer appends.
                    string p30 = encoding.GetString(strBytes30).TrimEnd('\0');
                    return new MailApiProperty(tag, p30);

                case 31: // String (Unicode)
                    reader.ReadInt32(); // 值数量
                    int len31 = reader.ReadInt32();
                    var strBytes31 = ReadBlock(reader, len31);
                    SkipPadding(reader, len31);
                    // Trimming trailing NULs removes the two-byte UTF-16 terminator the writer
                    // appends.
                    string p31 = Encoding.Unicode.GetString(strBytes31).TrimEnd('\0');
                    return new MailApiProperty(tag, p31);

                case 13: // Object
                case 258: // Binary
                    reader.ReadInt32(); // 值数量
                    int len13 = reader.ReadInt32();
                    var data = ReadBlock(reader, len13);
                    SkipPadding(reader, len13);
                    // Object and binary values are returned as the raw bytes, with the padding
                    // already skipped.
                    return new MailApiProperty(tag, data);

                default:
                    // 对于未知类型，尝试作为大块二进制处理: the count, length and padded block that
                    // WriteProperty writes for any type it has no case for.
                    reader.ReadInt32(); // 值数量
                    // A block is read only when its length field is present and a positive length
                    // fits in the remaining data; anything else gives null.
                    if (stream.Position + 4 <= stream.Length)
                    {
                        int size = reader.ReadInt32();
                        if (size > 0 && stream.Position + size <= stream.Length)
                        {
                            var bin = reader.ReadBytes(size);
                            SkipPadding(reader, size);
                            return new MailApiProperty(tag, bin);
                        }
                    }
                    return null; // 不支持的类型
            }
        }

        /// <summary>
        /// 将MAPI属性序列化为二进制流
        /// </summary>
        public static byte[] WriteProperties(IEnumerable<MailApiProperty> properties, Encoding encoding = null)
        {
            // Null input gives an empty array, which ReadProperties turns into an empty list.
            if (properties == null)
                return Array.Empty<byte>();

            encoding ??= Encoding.UTF8;

            // 过滤掉null属性
            var validProperties = new List<MailApiProperty>();
            // Nulls are removed first so the leading count equals the number of entries that
            // follow.
            foreach (var p in properties)
            {
                if (p != null)
                    validProperties.Add(p);
            }

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // 写入属性数量 (4 bytes)
                writer.Write(validProperties.Count);

                foreach (var property in validProperties)
                {
                    // 写入属性标签 (Tag是Type和ID的组合)
                    ushort type = (ushort)property.Type;
                    // The type code comes from property.Type and the id from the high 16 bits of
                    // Tag; ReadProperties rebuilds the tag from just these two fields.
                    ushort id = (ushort)((property.Tag >> 16) & 0xFFFF);

                    writer.Write(type);
                    writer.Write(id);

                    // A named property carries its property set and MNID_ID ahead of the value, as
                    // ReadProperties expects; the set is not kept on the property, so it is written
                    // empty with the id itself.
                    if (id >= 0x8000)
                    {
                        // This is the kind-0 form that ReadProperties accepts: an all-zero
                        // property set, kind word 0, then the id as the numeric id.
                        writer.Write(Guid.Empty.ToByteArray());
                        writer.Write(0u);
                        writer.Write((uint)id);
                    }

                    // 写入属性值
                    WriteProperty(writer, property, encoding);
                }

                // Flush pushes any buffered bytes into the MemoryStream before ToArray copies its
                // contents.
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static void WriteProperty(BinaryWriter writer, MailApiProperty property, Encoding encoding)
        {
            // Each case mirrors a ReadProperty case: fixed-width values are written bare, with
            // 16-bit ones padded to four bytes, and strings and binary are written as count 1,
            // byte length, bytes and padding.
            switch (property.Type)
            {
                case MailApiPropertyType.Short:
                    writer.Write((short)property.GetInt32());
                    WritePadding(writer, 2);
                    break;

                case MailApiPropertyType.Long:
                    writer.Write(property.GetInt32());
                    break;

                case MailApiPropertyType.Float:
                    writer.Write(property.GetFloat());
                    break;

                case MailApiPropertyType.Double:
                case MailApiPropertyType.AppTime:
                    writer.Write(property.GetDouble());
                    break;

                case MailApiPropertyType.Currency:
                case MailApiPropertyType.LongLong:
                    writer.Write(property.GetInt64());
                    break;

                case MailApiPropertyType.Boolean:
                    // bool 按 short 写入
                    writer.Write((short)(property.GetBoolean() ? 1 : 0));
                    WritePadding(writer, 2);
                    break;

                case MailApiPropertyType.SysTime:
                    var dt = property.GetDateTime();
                    // A missing date is written as 0.
                    long ticks = dt.HasValue ? dt.Value.ToFileTimeUtc() : 0;
                    writer.Write(ticks);
                    break;

                case MailApiPropertyType.Guid:
                    // The GUID bytes come from GetBinary, otherwise from a Guid held in Value,
                    // otherwise 16 zero bytes; a shorter array is zero-extended to 16.
                    var bytes = property.GetBinary();
                    if (bytes == null)
                    {
                        if (property.Value is Guid g)
                            bytes = g.ToByteArray();
                        else
                            bytes = new byte[16];
                    }

                    // GUID 必须为 16 字节
                    if (bytes.Length < 16)
                    {
                        Array.Resize(ref bytes, 16);
                    }
                    writer.Write(bytes);
                    break;

                case MailApiPropertyType.Unicode:
                    var strW = property.GetString() ?? string.Empty;
                    var b1 = Encoding.Unicode.GetBytes(strW);
                    // Two extra zero bytes form the UTF-16 terminator and are counted in the
                    // length: "Ab" gives 4 bytes plus 2 = 6, followed by 2 padding bytes.
                    var b2 = new byte[b1.Length + 2];
                    Buffer.BlockCopy(b1, 0, b2, 0, b1.Length);

                    writer.Write(1); // count
                    writer.Write(b2.Length);
                    writer.Write(b2);
                    WritePadding(writer, b2.Length);
                    break;

                case MailApiPropertyType.String:
                    var strA = property.GetString() ?? string.Empty;
                    var sBytes = encoding.GetBytes(strA);
                    // One zero byte terminates the 8-bit string: "abc" in UTF-8 gives 3 + 1 = 4
                    // bytes and no padding.
                    var s2 = new byte[sBytes.Length + 1];
                    Buffer.BlockCopy(sBytes, 0, s2, 0, sBytes.Length);

                    writer.Write(1); // count
                    writer.Write(s2.Length);
                    writer.Write(s2);
                    WritePadding(writer, s2.Length);
                    break;

                case MailApiPropertyType.Binary:
                case MailApiPropertyType.Object:
                // Any other type is written as a length-prefixed binary block, which the reader
                // reads back as binary.
                default:
                    // A null payload is written as length 0 with no data and no padding, which
                    // ReadProperty reads back as an empty array for the binary and object codes.
                    var bin = property.GetBinary() ?? Array.Empty<byte>();
                    writer.Write(1); // count
                    writer.Write(bin.Length);
                    if (bin.Length > 0)
                        writer.Write(bin);
                    WritePadding(writer, bin.Length);
                    break;
            }
        }

        /// <summary>
        /// 从二进制数据解析收件人列表
        ///
        /// MAPI收件人格式：多个属性列表，每个表示一个收件人
        /// 简化的解析：查找显示名和邮箱地址
        /// </summary>
        public static List<MailApiRecipient> ReadRecipients(byte[] data, Encoding encoding = null)
        {
            // Each recipient is a property list in the ReadProperties entry layout, preceded by
            // its own property count, and all of them sit under an outer 32-bit recipient count.
            List<MailApiRecipient> recipients = new List<MailApiRecipient>();

            if (data == null || data.Length < 4)
                return recipients;

            encoding ??= Encoding.UTF8;

            using (var stream = new MemoryStream(data))
            using (var reader = new BinaryReader(stream))
            {
                // 读取收件人数量
                int recipientCount = reader.ReadInt32();

                // As in ReadProperties, both loops stop early when the data runs out, and entries
                // ReadProperty returns null for are dropped.
                for (int r = 0; r < recipientCount; r++)
                {
                    if (stream.Position >= stream.Length)
                        break;

                    // 读取该收件人的属性数量
                    int propertyCount = reader.ReadInt32();
                    List<MailApiProperty> propertyList = new List<MailApiProperty>();

                    // 读取所有属性
                    for (int i = 0; i < propertyCount; i++)
                    {
                        if (stream.Position >= stream.Length)
                            break;

                        ushort type = reader.ReadUInt16();
                        ushort id = reader.ReadUInt16();
                        uint tag = (uint)(id << 16 | type);

                        // 命名属性：跳过属性集 GUID 和名称/ID
                        if (id >= 0x8000)
                        {
                            // Named-property headers are consumed only to reach the value; nothing
                            // from them is kept.
                            reader.ReadBytes(16);
                            if (reader.ReadUInt32() == 0)
                            {
                                reader.ReadUInt32();
                            }
                            else
                            {
                                int nameLength = reader.ReadInt32();
                                ReadBlock(reader, nameLength);
                                SkipPadding(reader, nameLength);
                            }
                        }

                        var property = ReadProperty(reader, tag, type, encoding);
                        if (property != null)
                        {
                            propertyList.Add(property);
                        }
                    }

                    // 提取显示名和邮箱地址
                    string displayName = StringTable.etx();
                    string email = StringTable.etx();
                    string addressType = StringTable.exo();
                    MailApiRecipientType recipientType = MailApiRecipientType.To;

                    foreach (var prop in propertyList)
                    {
                        // 0x3001 DisplayName
                        // 0x3002 AddressType
                        // 0x3003 EmailAddress
                        // 0x0C15 RecipientType
                        if (prop.Tag == 0x3001001Fu || prop.Tag == 0x3001001Eu) // DisplayName
                        {
                            displayName = prop.GetString() ?? StringTable.etx();
                        }
                        else if (prop.Tag == 0x3003001Fu || prop.Tag == 0x3003001Eu) // EmailAddress
                        {
                            email = prop.GetString() ?? StringTable.etx();
                        }
                        else if (prop.Tag == 0x3002001Fu || prop.Tag == 0x3002001Eu) // AddressType
                        {
                            addressType = prop.GetString() ?? StringTable.exo();
                        }
                        else if (prop.Tag == 0x0C150003u) // RecipientType
                        {
                            recipientType = (MailApiRecipientType)prop.GetInt32();
                        }
                    }

                    // Each address falls back on the other, so a recipient that has only a display
                    // name still gets an email value; a recipient is added only when the email
                    // ends up non-empty.
                    if (string.IsNullOrEmpty(email))
                        email = displayName;

                    if (string.IsNullOrEmpty(displayName))
                        displayName = email;

                    if (!string.IsNullOrEmpty(email))
                    {
                        recipients.Add(new MailApiRecipient(email, displayName, recipientType)
                        {
                            AddressType = addressType
                        });
                    }
                }

                return recipients;
            }
        }

        /// <summary>
        /// 将收件人列表序列化为二进制数据
        /// </summary>
        public static byte[] WriteRecipients(IEnumerable<MailApiRecipient> recipients, Encoding encoding = null)
        {
            // Null input gives an empty array, which ReadRecipients reads as no recipients.
            if (recipients == null)
                return Array.Empty<byte>();

            encoding ??= Encoding.UTF8;
            // Copying to a list lets the count be written before the entries and enumerates the
            // input once.
            var recipientList = new List<MailApiRecipient>(recipients);

            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // 写入收件人数量
                writer.Write(recipientList.Count);

                foreach (var recipient in recipientList)
                {
                    // 构建该收件人的属性列表
                    List<MailApiProperty> recipientProps = new List<MailApiProperty>
                    {
                        new MailApiProperty(0x0C150003, (int)recipient.RecipientType),  // RecipientType
                        new MailApiProperty(0x3001001Fu, recipient.DisplayName),        // DisplayName
                        new MailApiProperty(0x3003001Fu, recipient.EmailAddress),       // EmailAddress
                        new MailApiProperty(0x3002001Fu, recipient.AddressType ?? StringTable.exo())  // AddressType
                    };

                    // 写入属性数量
                    writer.Write(recipientProps.Count);

                    // 写入属性
                    foreach (var prop in recipientProps)
                    {
                        // All four ids are below 0x8000, so no named-property block is written
                        // between the tag and the value.
                        ushort type = (ushort)prop.Type;
                        ushort id = (ushort)((prop.Tag >> 16) & 0xFFFF);
                        writer.Write(type);
                        writer.Write(id);
                        WriteProperty(writer, prop, encoding);
                    }
                }

                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
