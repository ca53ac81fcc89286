/*
 * Writes a tar stream. WriteEntry emits a file header followed by its data, padded to a 512-byte
 * boundary. WriteDirectory emits a header with no data. WriteEndOfArchive appends two zero blocks.
 * Names longer than 99 characters are first written as a separate type-76 long-name entry, in the
 * form TarReader recognises. Dispose writes the end marker once, so all entries must be written
 * before disposing.
 */
namespace Archives
{
    using System;
    using System.IO;
    using System.Text;
    using StringTables;

    internal class TarWriter : IDisposable
    {
        private readonly Stream stream;
        private readonly bool leaveOpen;
        private bool disposed;

        public TarWriter(Stream stream, bool leaveOpen = false)
        {
            this.stream = stream ?? throw new ArgumentNullException(StringTable.etq());
            this.leaveOpen = leaveOpen;
        }

        public void WriteEntry(string name, byte[] data, DateTime? modified = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException(StringTable.flx(), StringTable.exp());
            }
            if (data == null)
            {
                data = Array.Empty<byte>();
            }

            // Backslashes become slashes and leading slashes are removed, so stored names are
            // relative.
            name = name.Replace('\\', '/').TrimStart('/');

            // For a name longer than 99 characters, an extra entry of type 76 is written first;
            // its data is the full name plus the StringTable.eto() suffix. The real header then
            // holds only the first 99 characters, and TarReader replaces them with the long name.
            if (name.Length > 99)
            {
                byte[] nameData = Encoding.UTF8.GetBytes(name + StringTable.eto());
                this.WriteHeader(StringTable.flw(), nameData.Length, 0, 76, DateTime.UtcNow);
                this.stream.Write(nameData, 0, nameData.Length);
                this.WritePadding(nameData.Length);
            }

            string headerName = name.Length > 99 ? name.Substring(0, 99) : name;
            // 0x1A4 is mode octal 644. Type 0 is stored as ASCII '0' by WriteHeader.
            this.WriteHeader(headerName, data.Length, 0x1A4, 0, modified ?? DateTime.UtcNow);

            if (data.Length > 0)
            {
                this.stream.Write(data, 0, data.Length);
                this.WritePadding(data.Length);
            }
        }

        public void WriteDirectory(string directoryName)
        {
            if (string.IsNullOrEmpty(directoryName))
            {
                throw new ArgumentException(StringTable.fly(), StringTable.exp());
            }

            directoryName = directoryName.Replace('\\', '/').TrimStart('/');
            // A trailing StringTable.euw() suffix is added if missing, so TarEntry.IsDirectory
            // recognises the name even without the type flag.
            if (!directoryName.EndsWith(StringTable.euw()))
            {
                directoryName += StringTable.euw();
            }

            string headerName = directoryName.Length > 99 ? directoryName.Substring(0, 99) : directoryName;
            // 0x1ED is octal 755, and type 53 is ASCII '5', the directory type. No data blocks
            // follow a directory header.
            this.WriteHeader(headerName, 0, 0x1ED, 53, DateTime.UtcNow);
        }

        private void WriteHeader(string name, long size, int mode, byte typeFlag, DateTime modified)
        {
            // Fields that are not set stay zero. uid and gid are always written as 0, and the user
            // and group names are left empty.
            byte[] header = new byte[512];

            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            Array.Copy(nameBytes, 0, header, 0, Math.Min(nameBytes.Length, 100));

            WriteOctal(header, 100, 8, mode);
            WriteOctal(header, 108, 8, 0);
            WriteOctal(header, 116, 8, 0);
            WriteOctal(header, 124, 12, size);

            // The DateTimeOffset constructor treats a DateTime of unspecified kind as local time
            // before the conversion to Unix seconds.
            long unixTime = new DateTimeOffset(modified).ToUnixTimeSeconds();
            WriteOctal(header, 136, 12, unixTime);

            // The checksum field is filled with spaces before summing, so the stored sum counts
            // eight spaces in place of the checksum's own bytes.
            for (int i = 148; i < 156; i++)
            {
                header[i] = (byte)' ';
            }

            header[156] = typeFlag == 0 ? (byte)'0' : typeFlag;

            byte[] magic = Encoding.ASCII.GetBytes(StringTable.etm());
            Array.Copy(magic, 0, header, 257, magic.Length);

            long checksum = 0;
            for (int i = 0; i < 512; i++)
            {
                checksum += header[i];
            }
            // The sum of all 512 bytes is written as six octal digits and a NUL at offsets 148 to
            // 154. Offset 155 is then set back to a space.
            WriteOctal(header, 148, 7, checksum);
            header[155] = (byte)' ';

            this.stream.Write(header, 0, 512);
        }

        private void WritePadding(int dataLength)
        {
            int remainder = dataLength % 0x200;
            if (remainder > 0)
            {
                int paddingLength = 0x200 - remainder;
                byte[] padding = new byte[paddingLength];
                this.stream.Write(padding, 0, paddingLength);
            }
        }

        private static void WriteOctal(byte[] buffer, int offset, int length, long value)
        {
            // Example: value 420 with length 8 becomes "0000644" in the first seven bytes and a
            // NUL in the eighth. A value with too many digits keeps only its first length-1
            // digits.
            string octal = Convert.ToString(value, 8).PadLeft(length - 1, '0');
            byte[] octalBytes = Encoding.ASCII.GetBytes(octal);
            Array.Copy(octalBytes, 0, buffer, offset, Math.Min(octalBytes.Length, length - 1));
            buffer[offset + length - 1] = 0;
        }

        public void WriteEndOfArchive()
        {
            // Two 512-byte zero blocks; TarReader stops at the first of them. Flush pushes any
            // buffered bytes to the stream.
            byte[] endBlocks = new byte[0x400];
            this.stream.Write(endBlocks, 0, 0x400);
            this.stream.Flush();
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                // The end marker is written on the first Dispose, even if an earlier write failed.
                this.WriteEndOfArchive();
                if (!this.leaveOpen)
                {
                    this.stream.Dispose();
                }
                this.disposed = true;
            }
        }
    }
}
