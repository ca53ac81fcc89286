using System;
using System.IO;
using System.Text;

namespace Ixsazo.Mail.Tnef
{
    /// <summary>
    /// One TNEF attribute: level, 32-bit attribute id (type in the high word), length, data and
    /// a 16-bit checksum that is the sum of the data bytes.
    /// </summary>
    public class TnefAttribute
    {
        public TnefLevel Level { get; }

        /// <summary>
        /// The full attribute id with its type.
        /// </summary>
        public uint Tag { get; }

        public byte[] Data { get; }

        public TnefAttribute(TnefLevel level, uint tag, byte[] data)
        {
            Level = level;
            Tag = tag;
            Data = data ?? Array.Empty<byte>();
        }

        /// <summary>
        /// Reads the next attribute; null at the end of the stream.
        /// </summary>
        public static TnefAttribute? Read(BinaryReader reader)
        {
            int level = reader.BaseStream.ReadByte();
            if (level < 0) return null;
            uint tag = reader.ReadUInt32();
            int length = reader.ReadInt32();
            if (length < 0) throw new InvalidDataException("Negative TNEF attribute length.");
            byte[] data = reader.ReadBytes(length);
            if (data.Length != length) throw new EndOfStreamException("TNEF attribute data is truncated.");
            ushort checksum = reader.ReadUInt16();
            if (checksum != Checksum(data)) throw new InvalidDataException("TNEF attribute checksum mismatch.");
            return new TnefAttribute((TnefLevel)level, tag, data);
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write((byte)Level);
            writer.Write(Tag);
            writer.Write(Data.Length);
            writer.Write(Data);
            writer.Write(Checksum(Data));
        }

        public static ushort Checksum(byte[] data)
        {
            uint sum = 0;
            foreach (byte b in data) sum += b;
            return (ushort)sum;
        }

        public static TnefAttribute CreateDword(TnefLevel level, uint tag, uint value)
            => new TnefAttribute(level, tag, BitConverter.GetBytes(value));

        public static TnefAttribute CreateShort(TnefLevel level, uint tag, short value)
            => new TnefAttribute(level, tag, BitConverter.GetBytes(value));

        /// <summary>
        /// A text attribute, written with a terminating NUL.
        /// </summary>
        public static TnefAttribute CreateString(TnefLevel level, uint tag, string value, Encoding encoding)
            => new TnefAttribute(level, tag, encoding.GetBytes((value ?? string.Empty) + "\0"));

        /// <summary>
        /// A date attribute: seven 16-bit values, year, month, day, hour, minute, second and day of week.
        /// </summary>
        public static TnefAttribute CreateDate(TnefLevel level, uint tag, DateTime value)
        {
            var data = new byte[14];
            ushort[] fields = { (ushort)value.Year, (ushort)value.Month, (ushort)value.Day, (ushort)value.Hour, (ushort)value.Minute, (ushort)value.Second, (ushort)value.DayOfWeek };
            for (int i = 0; i < fields.Length; i++)
                BitConverter.GetBytes(fields[i]).CopyTo(data, i * 2);
            return new TnefAttribute(level, tag, data);
        }

        public static DateTime? ParseDate(byte[] data)
        {
            if (data == null || data.Length < 12) return null;
            try
            {
                return new DateTime(BitConverter.ToUInt16(data, 0), BitConverter.ToUInt16(data, 2), BitConverter.ToUInt16(data, 4),
                    BitConverter.ToUInt16(data, 6), BitConverter.ToUInt16(data, 8), BitConverter.ToUInt16(data, 10));
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
}
