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
        public const int UnicodeHeaderSize = 568;
        public const int AnsiHeaderSize = 512;
        public const int ReadBufferSize = 568;

        public uint Magic { get; set; } = 1313096225;
        public uint Checksum { get; set; }
        public ushort ByteOrderMark { get; set; } = 19795;
        public ushort FormatVersion { get; set; } = 23;
        public ushort ClientVersion { get; set; } = 19;
        public byte ClientPlatform { get; set; } = 1;
        public byte PlatformVersion { get; set; } = 1;
        public Ixsazo.Mail.Common.PstEncryptionType EncryptionType { get; set; } = Ixsazo.Mail.Common.PstEncryptionType.Permute;
        public ulong NodeBTreeRoot { get; set; }
        public ulong BlockBTreeRoot { get; set; } = 17408;
        public ulong FreeMapOffset { get; set; } = 235328;
        public ulong FreeMapSize { get; set; }
        public ulong PageMapOffset { get; set; }
        public ulong PageMapSize { get; set; }
        public ulong UnusedMapOffset { get; set; }
        public ulong UnusedMapSize { get; set; }
        public byte IndexDepth { get; set; } = 2;
        public ulong DataOffset { get; set; } = 164;
        public uint TailChecksum { get; set; }

        // version checker
        public bool IsUnicodeFormat => FormatVersion >= 20;

        public bool IsAnsiFormat => FormatVersion < 20;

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
            header.BlockBTreeRoot = 17408;
            header.IndexDepth = 2;
            return header;
        }

        public static PstHeader Read(Stream stream)
        {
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

            if (header.IsUnicodeFormat)
            {
                header.NodeBTreeRoot = BitConverter.ToUInt64(buffer, 184);
                header.BlockBTreeRoot = BitConverter.ToUInt64(buffer, 192);
                header.FreeMapOffset = BitConverter.ToUInt64(buffer, 200);
                header.FreeMapSize = BitConverter.ToUInt64(buffer, 208);
                header.PageMapOffset = BitConverter.ToUInt64(buffer, 216);
                header.PageMapSize = BitConverter.ToUInt64(buffer, 224);
                header.UnusedMapOffset = BitConverter.ToUInt64(buffer, 232);
                header.UnusedMapSize = BitConverter.ToUInt64(buffer, 240);
                header.IndexDepth = buffer[248];

                if (read >= UnicodeHeaderSize)
                {
                    header.EncryptionType = (Ixsazo.Mail.Common.PstEncryptionType)buffer[0x201];
                    header.DataOffset = BitConverter.ToUInt64(buffer, 0x204);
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
                header.NodeBTreeRoot = BitConverter.ToUInt32(buffer, 168);
                header.BlockBTreeRoot = BitConverter.ToUInt32(buffer, 172);
                header.FreeMapOffset = BitConverter.ToUInt32(buffer, 176);
                header.FreeMapSize = BitConverter.ToUInt32(buffer, 180);
                header.PageMapOffset = BitConverter.ToUInt32(buffer, 184);
                header.PageMapSize = BitConverter.ToUInt32(buffer, 188);
                header.UnusedMapOffset = BitConverter.ToUInt32(buffer, 192);
                header.UnusedMapSize = BitConverter.ToUInt32(buffer, 196);
                header.IndexDepth = buffer[200];
                header.EncryptionType = (Ixsazo.Mail.Common.PstEncryptionType)buffer[461];
            }

            return header;
        }

        public void Write(Stream stream)
        {
            byte[] writeHeader = new byte[IsUnicodeFormat ? UnicodeHeaderSize : AnsiHeaderSize];

            BitConverter.GetBytes(Magic).CopyTo(writeHeader, 0);
            BitConverter.GetBytes(ByteOrderMark).CopyTo(writeHeader, 8);
            BitConverter.GetBytes(FormatVersion).CopyTo(writeHeader, 10);
            BitConverter.GetBytes(ClientVersion).CopyTo(writeHeader, 12);
            writeHeader[14] = ClientPlatform;
            writeHeader[15] = PlatformVersion;

            if (IsUnicodeFormat)
            {
                BitConverter.GetBytes(0x100000004UL).CopyTo(writeHeader, 24);
                BitConverter.GetBytes(448UL).CopyTo(writeHeader, 32);
                BitConverter.GetBytes(11U).CopyTo(writeHeader, 40);

                BitConverter.GetBytes(NodeBTreeRoot).CopyTo(writeHeader, 184);
                BitConverter.GetBytes(BlockBTreeRoot).CopyTo(writeHeader, 192);
                BitConverter.GetBytes(FreeMapOffset).CopyTo(writeHeader, 200);
                BitConverter.GetBytes(FreeMapSize).CopyTo(writeHeader, 208);
                BitConverter.GetBytes(PageMapOffset).CopyTo(writeHeader, 216);
                BitConverter.GetBytes(PageMapSize).CopyTo(writeHeader, 224);
                BitConverter.GetBytes(UnusedMapOffset).CopyTo(writeHeader, 232);
                BitConverter.GetBytes(UnusedMapSize).CopyTo(writeHeader, 240);
                writeHeader[248] = IndexDepth;
                writeHeader[249] = 0;
                writeHeader[250] = 0;
                writeHeader[251] = 0;

                writeHeader[0x200] = 0x80;
                writeHeader[0x201] = (byte)EncryptionType;
                writeHeader[0x202] = 0;
                writeHeader[0x203] = 0;

                BitConverter.GetBytes(DataOffset != 0 ? DataOffset : 164UL).CopyTo(writeHeader, 0x204);

                Checksum = Crc32.ComputeCrc32(writeHeader, 8, 471, 0);
                BitConverter.GetBytes(Checksum).CopyTo(writeHeader, 4);

                TailChecksum = Crc32.ComputeCrc32(writeHeader, 8, 516, 0);
                BitConverter.GetBytes(TailChecksum).CopyTo(writeHeader, 0x20C);
            }
            else
            {
                BitConverter.GetBytes((uint)NodeBTreeRoot).CopyTo(writeHeader, 168);
                BitConverter.GetBytes((uint)BlockBTreeRoot).CopyTo(writeHeader, 172);
                BitConverter.GetBytes((uint)FreeMapOffset).CopyTo(writeHeader, 176);
                BitConverter.GetBytes((uint)FreeMapSize).CopyTo(writeHeader, 180);
                BitConverter.GetBytes((uint)PageMapOffset).CopyTo(writeHeader, 184);
                BitConverter.GetBytes((uint)PageMapSize).CopyTo(writeHeader, 188);
                BitConverter.GetBytes((uint)UnusedMapOffset).CopyTo(writeHeader, 192);
                BitConverter.GetBytes((uint)UnusedMapSize).CopyTo(writeHeader, 196);

                writeHeader[200] = IndexDepth;
                writeHeader[461] = (byte)EncryptionType;

                Checksum = Crc32.ComputeCrc32(writeHeader, 8, 471, 0);
                BitConverter.GetBytes(Checksum).CopyTo(writeHeader, 4);
            }

            // write header
            long org = stream.Position;
            stream.Position = 0;
            stream.Write(writeHeader, 0, writeHeader.Length);
            stream.Position = org > writeHeader.Length ? org : writeHeader.Length;
        }
    }
}
