/*
 * Reads a tar stream in order, one 512-byte header block at a time, and turns each header and its
 * data into a TarEntry. ReadEntry is the only public read path and is meant to be called
 * repeatedly. Each call consumes whole blocks: one or two headers, the data, and the padding that
 * rounds the data up to a block boundary. The private helpers parse fixed-width, NUL-terminated
 * text fields and octal number fields. Dispose closes the stream unless leaveOpen was set.
 */
namespace Archives
{
    using System;
    using System.IO;
    using System.Text;
    using StringTables;

    internal class TarReader : IDisposable
    {
        private readonly Stream stream;
        private readonly bool leaveOpen;
        private bool disposed;

        public TarReader(Stream stream, bool leaveOpen = false)
        {
            this.stream = stream ?? throw new ArgumentNullException(StringTable.etq());
            this.leaveOpen = leaveOpen;
        }

        public TarEntry? ReadEntry()
        {
            byte[] header = new byte[0x200];
            // longName carries the name read from a long-name entry across loop iterations, to the
            // real header that follows it.
            string? longName = null;

            while (true)
            {
                // A short read means the stream ended at or inside this block, so there are no
                // more entries.
                if (ReadFully(this.stream, header, 0, 0x200) < 0x200)
                {
                    return null;
                }
                // A block of all zeros marks the end of the archive; reading stops at the first
                // one without looking for a second.
                if (IsZeroBlock(header))
                {
                    return null;
                }

                // Offsets follow the ustar header layout: name at 0 (100 bytes), mode 100, uid
                // 108, gid 116, size 124 (12 bytes), type flag 156, link name 157, user and group
                // names 265 and 297, prefix 345 (155 bytes).
                string name = ReadString(header, 0, 100);
                byte typeFlag = header[156];
                long size = ReadOctal(header, 124, 12);

                // Type flag 76 is ASCII 'L', a GNU long-name entry. Its data is the full name of
                // the next entry, so the name is read, the padding is skipped, and the loop goes
                // on to the real header instead of returning.
                if (name == StringTable.flw() || typeFlag == 76)
                {
                    byte[] nameData = new byte[size];
                    ReadFully(this.stream, nameData, 0, (int)size);
                    this.SkipPadding((int)size);
                    longName = Encoding.UTF8.GetString(nameData).TrimEnd('\0', ' ', '\r', '\n');
                    continue;
                }

                // A pending long name takes priority over the header name and is cleared, so it
                // applies to one entry only. Without one, a non-empty ustar prefix is joined in
                // front of the header name.
                if (!string.IsNullOrEmpty(longName))
                {
                    name = longName!;
                    longName = null;
                }
                else
                {
                    string prefix = ReadString(header, 345, 155);
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        name = prefix.TrimEnd('/') + StringTable.euw() + name;
                    }
                }

                TarEntry entry = new TarEntry();
                // Backslashes become forward slashes, so callers can split every name on '/'.
                entry.Name = name.Replace('\\', '/');
                entry.Size = size;
                entry.Mode = (int)ReadOctal(header, 100, 8);
                entry.Uid = (int)ReadOctal(header, 108, 8);
                entry.Gid = (int)ReadOctal(header, 116, 8);
                entry.EntryType = typeFlag;
                entry.LinkName = ReadString(header, 157, 100);
                entry.UserName = ReadString(header, 265, 32);
                entry.GroupName = ReadString(header, 297, 32);

                // Zero-size entries, such as directories and empty files, keep the empty Data
                // array and have no data blocks to skip.
                if (size > 0)
                {
                    byte[] data = new byte[size];
                    ReadFully(this.stream, data, 0, (int)size);
                    entry.Data = data;
                    this.SkipPadding((int)size);
                }
                return entry;
            }
        }

        private void SkipPadding(int dataLength)
        {
            // Example: 700 data bytes leave a remainder of 188, so 324 padding bytes are read and
            // the stream reaches offset 1024. A length that is a multiple of 512 needs no padding.
            int remainder = dataLength % 0x200;
            if (remainder > 0)
            {
                int paddingLength = 0x200 - remainder;
                byte[] padding = new byte[paddingLength];
                ReadFully(this.stream, padding, 0, paddingLength);
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested. The returned count is
        /// below count only when the stream ends.
        /// </summary>
        private static int ReadFully(Stream stream, byte[] buffer, int offset, int count)
        {
            int totalRead = 0;
            while (totalRead < count)
            {
                int read = stream.Read(buffer, offset + totalRead, count - totalRead);
                if (read <= 0)
                {
                    break;
                }
                totalRead += read;
            }
            return totalRead;
        }

        private static bool IsZeroBlock(byte[] block)
        {
            for (int i = 0; i < block.Length; i++)
            {
                if (block[i] != 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static string ReadString(byte[] buffer, int offset, int length)
        {
            int end = offset;
            // Stops at the first NUL or at the field width, so a field that fills its whole width
            // with no terminator is still read in full. Surrounding whitespace is then trimmed.
            while (end < offset + length && buffer[end] != 0)
            {
                end++;
            }
            if (end == offset)
            {
                return string.Empty;
            }
            return Encoding.UTF8.GetString(buffer, offset, end - offset).Trim();
        }

        private static long ReadOctal(byte[] buffer, int offset, int length)
        {
            // Example: "0000644\0" gives the text "0000644", which is parsed in base 8 to 420.
            // Empty fields and unparsable text return 0 instead of throwing.
            string text = ReadString(buffer, offset, length);
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }
            try
            {
                // Only the leading octal digits count; the terminator may be any byte.
                return Convert.ToInt64(new string(text.Trim().TakeWhile(c => c >= '0' && c <= '7').ToArray()), 8);
            }
            catch
            {
                return 0;
            }
        }

        public void Dispose()
        {
            // The disposed flag makes repeated Dispose calls do nothing.
            if (!this.disposed)
            {
                if (!this.leaveOpen)
                {
                    this.stream.Dispose();
                }
                this.disposed = true;
            }
        }
    }
}
