/*
 * Builds and parses single 512-byte tar header blocks. Write lays out the name, the numeric fields
 * as octal text, the type flag, a magic value and a checksum. Read recovers only the name, size
 * and type flag and leaves the other properties at their defaults. Read returns null on a short
 * stream, an all-zero block or a blank name, so a null result marks where header reading stops.
 */
namespace Archives
{
    internal class TarHeader
    {
        public const int BlockSize = 512;
        public string Name { get; set; } = string.Empty;
        public int Mode { get; set; } = 436;
        public int UserId { get; set; } = 1000;
        public int GroupId { get; set; } = 1000;
        public long Size { get; set; }
        public DateTime ModifiedTime { get; set; } = DateTime.UtcNow;
        public char TypeFlag { get; set; } = '0';
        public static TarHeader Read(Stream stream)
        {
            byte[] buffer = new byte[TarHeader.BlockSize];
            int offset = 0;

            // Stream.Read may return fewer bytes than requested, so reading repeats until the
            // whole block is filled; reaching end of stream midway gives null rather than a
            // partial header.
            while (offset < TarHeader.BlockSize)
            {
                int read = stream.Read(buffer, offset, TarHeader.BlockSize - offset);
                if (read == 0) return null;
                offset += read;
            }

            // Check if end of archive (all zeros)
            bool isEmpty = true;
            for (int i = 0; i < TarHeader.BlockSize; i++)
            {
                if (buffer[i] != 0)
                {
                    isEmpty = false;
                    break;
                }
            }
            if (isEmpty) return null;

            // The name occupies bytes 0 to 99; NUL padding and spaces are trimmed from both ends,
            // and a blank name is treated like the end of the archive.
            var nameStr = System.Text.Encoding.ASCII.GetString(buffer, 0, 100).Trim('\0', ' ');
            if (string.IsNullOrWhiteSpace(nameStr))
                return null;

            var sizeStr = System.Text.Encoding.ASCII.GetString(buffer, 124, 12).Trim('\0', ' ');
            long size = 0;
            if (!string.IsNullOrEmpty(sizeStr))
            {
                try
                {
                    // Size is stored as octal text, e.g. "00000001750" parses to 1000; a malformed
                    // field is swallowed and leaves the size at zero.
                    // Only the leading octal digits count; the terminator may be any byte.
                    size = Convert.ToInt64(new string(sizeStr.TakeWhile(c => c >= '0' && c <= '7').ToArray()), 8);
                }
                catch { }
            }

            // A zero type byte is mapped to '0', so a block with an empty flag reads back as the
            // default type.
            char typeFlag = (char)buffer[156];
            if (typeFlag == 0)
                typeFlag = '0';

            return new TarHeader
            {
                Name = nameStr,
                Size = size,
                TypeFlag = typeFlag
            };
        }
        public void Write(Stream stream)
        {
            var buffer = new byte[TarHeader.BlockSize];

            // Name
            var nameBytes = System.Text.Encoding.ASCII.GetBytes(this.Name);
            // Names longer than 100 bytes are cut to 100 with no terminator; shorter ones stay
            // NUL-padded because the new buffer starts zeroed.
            int nameLen = Math.Min(nameBytes.Length, 100);
            Buffer.BlockCopy(nameBytes, 0, buffer, 0, nameLen);

            // Mode (octal)
            WriteOctalField(buffer, 100, 8, this.Mode);

            // UserId (octal)
            WriteOctalField(buffer, 108, 8, this.UserId);

            // GroupId (octal)
            WriteOctalField(buffer, 116, 8, this.GroupId);

            // Size (octal)
            WriteOctalField(buffer, 124, 12, this.Size);

            // ModifiedTime (octal)
            long modTime = (long)(this.ModifiedTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // Seconds since the Unix epoch, truncated toward zero; for example 1970-01-01 00:01:40
            // UTC gives 100, which is written as octal 144.
            WriteOctalField(buffer, 136, 12, modTime);

            // TypeFlag
            buffer[156] = (byte)this.TypeFlag;

            // Magic
            var magic = System.Text.Encoding.ASCII.GetBytes(StringTables.StringTable.etm());
            Buffer.BlockCopy(magic, 0, buffer, 257, Math.Min(magic.Length, 8));

            // Checksum - calculate after writing everything else
            for (int i = 148; i < 156; i++)
                buffer[i] = 0x20;

            // The checksum field was set to spaces just before this, so its eight bytes count as 8
            // × 32 = 256 in the unsigned sum of every byte in the block.
            long checksum = 0;
            for (int i = 0; i < TarHeader.BlockSize; i++)
                checksum += buffer[i];

            // The sum is written as at least six octal digits followed by a suffix from the string
            // table, and at most 8 bytes are copied into the field.
            string checksumStr = Convert.ToString(checksum, 8).PadLeft(6, '0') + StringTables.StringTable.etn();
            var checksumBytes = System.Text.Encoding.ASCII.GetBytes(checksumStr);
            Buffer.BlockCopy(checksumBytes, 0, buffer, 148, Math.Min(checksumBytes.Length, 8));

            stream.Write(buffer, 0, TarHeader.BlockSize);
        }
        /// <summary>
        /// Pads the octal digits with zeros to length − 1 and appends a suffix from the string
        /// table. For example, value 1000 in an 8-byte field gives "0001750" plus the suffix. Any
        /// bytes beyond length are dropped, so a value with too many digits loses its trailing
        /// characters.
        /// </summary>
        private static void WriteOctalField(byte[] buffer, int offset, int length, long value)
        {
            string octal = Convert.ToString(value, 8).PadLeft(length - 1, '0') + StringTables.StringTable.eto();
            var bytes = System.Text.Encoding.ASCII.GetBytes(octal);
            Buffer.BlockCopy(bytes, 0, buffer, offset, Math.Min(bytes.Length, length));
        }
    }
}
