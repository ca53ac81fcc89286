/*
 * Holds the fixed header at the start of a PST or OST archive and moves it between typed
 * properties and BitConverter's byte layout, which differs between the Unicode (FormatVersion 20
 * and up) and ANSI variants. Create fills a header for a new file. Read parses one from offset 0
 * of a seekable stream. Write serializes the properties back to offset 0, computing the checksums
 * as it goes. In both Read and Write, IsUnicodeFormat picks the layout, so FormatVersion must be
 * right before any other field is parsed or stored.
 */
using System;
using System.IO;
using Ixsazo.Mail.Common;

namespace Archives
{
    /// <summary>
    /// Represents the header of a PST/OST file.
    /// </summary>
    internal class PstHeader
    {
        /// <summary>
        /// Unicode headers take 568 bytes and ANSI headers 512. Read asks for the larger size but
        /// accepts any result of at least 512 bytes, while Write sizes its buffer from the format.
        /// </summary>
        public const int UnicodeHeaderSize = 568;
        public const int AnsiHeaderSize = 512;
        public const int ReadBufferSize = 568;

        /// <summary>
        /// These initializers give a usable default: the magic equals 0x4E444221, the value Read
        /// requires, and the byte-order mark equals 0x4D53, the PST value Create chooses.
        /// </summary>
        public uint Magic { get; set; } = 1313096225;
        public uint Checksum { get; set; }
        public ushort ByteOrderMark { get; set; } = 19795;
        public ushort FormatVersion { get; set; } = 23;
        public ushort ClientVersion { get; set; } = 19;
        public byte ClientPlatform { get; set; } = 1;
        public byte PlatformVersion { get; set; } = 1;
        public Ixsazo.Mail.Common.PstEncryptionType EncryptionType { get; set; } = Ixsazo.Mail.Common.PstEncryptionType.Permute;
        public ulong FileEof { get; set; }
        public ulong LastAMapOffset { get; set; } = 17408;
        public ulong AMapFreeBytes { get; set; } = 235328;
        public ulong PMapFreeBytes { get; set; }
        public ulong NodeBTreeRootBid { get; set; }
        public ulong NodeBTreeRootOffset { get; set; }
        public ulong BlockBTreeRootBid { get; set; }
        public ulong BlockBTreeRootOffset { get; set; }
        public byte AMapValid { get; set; } = 2;
        /// <summary>
        /// Defaults to 164, and Write also stores 164 when this is 0, so a zero here never reaches
        /// a Unicode file.
        /// </summary>
        public ulong NextBlockId { get; set; } = 164;
        public uint TailChecksum { get; set; }

        // version checker
        public bool IsUnicodeFormat => FormatVersion >= 20;

        /// <summary>
        /// Always the negation of IsUnicodeFormat, so FormatVersion 19 counts as ANSI and 20 as
        /// Unicode.
        /// </summary>
        public bool IsAnsiFormat => FormatVersion < 20;

        /// <summary>
        /// Only identity and layout fields are set here. FileEof, the B-tree roots and
        /// PMapFreeBytes stay 0, and AMapFreeBytes stays 235328, for the caller to set before
        /// Write. The version is cast straight into FormatVersion, which then decides the layout.
        /// </summary>
        public static PstHeader Create(Ixsazo.Mail.Common.FileFormatVersion version, Ixsazo.Mail.Common.PstEncryptionType encryption = Ixsazo.Mail.Common.PstEncryptionType.Permute, Ixsazo.Mail.Common.FileFormat fileFormat = Ixsazo.Mail.Common.FileFormat.Pst)
        {
            PstHeader header = new PstHeader();
            header.Magic = 0x4E444221U;
            header.ByteOrderMark = fileFormat == Ixsazo.Mail.Common.FileFormat.Ost ? (ushort)0x4F53 : (ushort)0x4D53;
            header.FormatVersion = (ushort)version;
            header.ClientVersion = 19;
            header.ClientPlatform = 0x01;
            header.PlatformVersion = 0x01;
            header.EncryptionType = encryption;
            header.LastAMapOffset = 17408;
            header.AMapValid = 2;
            return header;
        }

        public static PstHeader Read(Stream stream)
        {
            // Rewinding to 0 needs a seekable stream. A single Read call may return fewer bytes
            // than asked, and only a result under 512 is rejected.
            stream.Position = 0;
            byte[] buffer = new byte[ReadBufferSize];
            int read = stream.Read(buffer, 0, ReadBufferSize);
            if (read < AnsiHeaderSize)
                throw new InvalidDataException(StringTables.StringTable.flr());

            uint magic = BitConverter.ToUInt32(buffer, 0);
            if (magic != 0x4E444221)
                throw new InvalidDataException($"{StringTables.StringTable.fls()}{0x4E444221U.ToString(StringTables.StringTable.exg())}{StringTables.StringTable.flt()}{magic.ToString(StringTables.StringTable.exg())}");

            var header = new PstHeader
            {
                Magic = magic,
                Checksum = BitConverter.ToUInt32(buffer, 4),
                ByteOrderMark = BitConverter.ToUInt16(buffer, 8),
                FormatVersion = BitConverter.ToUInt16(buffer, 10),
                ClientVersion = BitConverter.ToUInt16(buffer, 12),
                ClientPlatform = buffer[14],
                PlatformVersion = buffer[15]
            };

            // In the Unicode layout every root field is eight bytes wide, running from 184 to the
            // AMapValid byte at 248.
            if (header.IsUnicodeFormat)
            {
                header.FileEof = BitConverter.ToUInt64(buffer, 184);
                header.LastAMapOffset = BitConverter.ToUInt64(buffer, 192);
                header.AMapFreeBytes = BitConverter.ToUInt64(buffer, 200);
                header.PMapFreeBytes = BitConverter.ToUInt64(buffer, 208);
                header.NodeBTreeRootBid = BitConverter.ToUInt64(buffer, 216);
                header.NodeBTreeRootOffset = BitConverter.ToUInt64(buffer, 224);
                header.BlockBTreeRootBid = BitConverter.ToUInt64(buffer, 232);
                header.BlockBTreeRootOffset = BitConverter.ToUInt64(buffer, 240);
                header.AMapValid = buffer[248];

                // When a Unicode file yields only 512 to 567 bytes, the encryption byte is taken
                // from the ANSI position 461 instead. NextBlockId and TailChecksum then keep their
                // defaults of 164 and 0.
                if (read >= UnicodeHeaderSize)
                {
                    header.EncryptionType = (Ixsazo.Mail.Common.PstEncryptionType)buffer[0x201];
                    header.NextBlockId = BitConverter.ToUInt64(buffer, 0x204);
                    header.TailChecksum = BitConverter.ToUInt32(buffer, 0x20C);
                }
                else
                {
                    header.EncryptionType = (Ixsazo.Mail.Common.PstEncryptionType)buffer[461];
                }
            }
            else
            {
                // The ANSI root structure starts at 164: the same fields as the Unicode one at
                // 180, four bytes each.
                header.FileEof = BitConverter.ToUInt32(buffer, 168);
                header.LastAMapOffset = BitConverter.ToUInt32(buffer, 172);
                header.AMapFreeBytes = BitConverter.ToUInt32(buffer, 176);
                header.PMapFreeBytes = BitConverter.ToUInt32(buffer, 180);
                header.NodeBTreeRootBid = BitConverter.ToUInt32(buffer, 184);
                header.NodeBTreeRootOffset = BitConverter.ToUInt32(buffer, 188);
                header.BlockBTreeRootBid = BitConverter.ToUInt32(buffer, 192);
                header.BlockBTreeRootOffset = BitConverter.ToUInt32(buffer, 196);
                header.AMapValid = buffer[200];
                // ANSI headers hold no next-block ID or tail checksum, so those properties keep
                // their initializer values.
                header.EncryptionType = (Ixsazo.Mail.Common.PstEncryptionType)buffer[461];
            }

            return header;
        }

        public void Write(Stream stream)
        {
            // The buffer starts zero-filled, so any offset not written below, including the
            // checksum slots until they are computed, stays 0 in the file.
            byte[] writeHeader = new byte[IsUnicodeFormat ? UnicodeHeaderSize : AnsiHeaderSize];

            BitConverter.GetBytes(Magic).CopyTo(writeHeader, 0);
            BitConverter.GetBytes(ByteOrderMark).CopyTo(writeHeader, 8);
            BitConverter.GetBytes(FormatVersion).CopyTo(writeHeader, 10);
            BitConverter.GetBytes(ClientVersion).CopyTo(writeHeader, 12);
            writeHeader[14] = ClientPlatform;
            writeHeader[15] = PlatformVersion;

            if (IsUnicodeFormat)
            {
                // These fixed values are written on every Unicode header, independent of the
                // properties. Read does not parse these offsets.
                BitConverter.GetBytes(0x100000004UL).CopyTo(writeHeader, 24);
                BitConverter.GetBytes(448UL).CopyTo(writeHeader, 32);
                BitConverter.GetBytes(11U).CopyTo(writeHeader, 40);

                BitConverter.GetBytes(FileEof).CopyTo(writeHeader, 184);
                BitConverter.GetBytes(LastAMapOffset).CopyTo(writeHeader, 192);
                BitConverter.GetBytes(AMapFreeBytes).CopyTo(writeHeader, 200);
                BitConverter.GetBytes(PMapFreeBytes).CopyTo(writeHeader, 208);
                BitConverter.GetBytes(NodeBTreeRootBid).CopyTo(writeHeader, 216);
                BitConverter.GetBytes(NodeBTreeRootOffset).CopyTo(writeHeader, 224);
                BitConverter.GetBytes(BlockBTreeRootBid).CopyTo(writeHeader, 232);
                BitConverter.GetBytes(BlockBTreeRootOffset).CopyTo(writeHeader, 240);
                writeHeader[248] = AMapValid;
                writeHeader[249] = 0;
                writeHeader[250] = 0;
                writeHeader[251] = 0;

                writeHeader[0x200] = 0x80;
                writeHeader[0x201] = (byte)EncryptionType;
                writeHeader[0x202] = 0;
                writeHeader[0x203] = 0;

                BitConverter.GetBytes(NextBlockId != 0 ? NextBlockId : 164UL).CopyTo(writeHeader, 0x204);

                // The checksum range starts at offset 8, so storing the result at offset 4
                // afterwards does not change its own input. Every field inside the range must
                // already be in place before this call.
                Checksum = Crc32.ComputeCrc32(writeHeader, 8, 471, 0);
                BitConverter.GetBytes(Checksum).CopyTo(writeHeader, 4);

                // The tail checksum is computed last, after NextBlockId and the header checksum
                // are stored. It is placed at 0x20C (524), the same offset Read takes it from.
                TailChecksum = Crc32.ComputeCrc32(writeHeader, 8, 516, 0);
                BitConverter.GetBytes(TailChecksum).CopyTo(writeHeader, 0x20C);
            }
            else
            {
                // Each cast keeps only the low 32 bits, so a FileEof of 0x1_0000_0010 would be
                // written as 0x10.
                BitConverter.GetBytes((uint)FileEof).CopyTo(writeHeader, 168);
                BitConverter.GetBytes((uint)LastAMapOffset).CopyTo(writeHeader, 172);
                BitConverter.GetBytes((uint)AMapFreeBytes).CopyTo(writeHeader, 176);
                BitConverter.GetBytes((uint)PMapFreeBytes).CopyTo(writeHeader, 180);
                BitConverter.GetBytes((uint)NodeBTreeRootBid).CopyTo(writeHeader, 184);
                BitConverter.GetBytes((uint)NodeBTreeRootOffset).CopyTo(writeHeader, 188);
                BitConverter.GetBytes((uint)BlockBTreeRootBid).CopyTo(writeHeader, 192);
                BitConverter.GetBytes((uint)BlockBTreeRootOffset).CopyTo(writeHeader, 196);

                writeHeader[200] = AMapValid;
                // ANSI headers keep the encryption byte at 461, the same position Read falls back
                // to.
                writeHeader[461] = (byte)EncryptionType;

                Checksum = Crc32.ComputeCrc32(writeHeader, 8, 471, 0);
                BitConverter.GetBytes(Checksum).CopyTo(writeHeader, 4);
            }

            // write header
            long org = stream.Position;
            stream.Position = 0;
            stream.Write(writeHeader, 0, writeHeader.Length);
            // The stream is left at its earlier position or just past the header, whichever is
            // further, so later writes cannot land inside the header. For example, a Unicode write
            // starting from position 0 leaves the stream at 568.
            stream.Position = org > writeHeader.Length ? org : writeHeader.Length;
        }
    }
}
